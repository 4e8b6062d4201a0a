/*
 * StartImportPart connects to the file storage, moves to the partition's import folder and opens a
 * database connection. It then passes each table through ImportFile in a fixed order and stamps
 * the partition's last_update_string if any file was imported. ImportFile downloads a table's file
 * to a temp folder and skips it when its hash matches the one stored for that file. Otherwise it
 * upserts the rows through ReadRow and the row type's equal method, giving every changed row of
 * the file one new import revision. Rows missing from a file are neither deleted nor changed. An
 * error inside one file's transaction rolls back that file only; an error outside it, such as a
 * failed download, ends the whole pass in StartImportPart's catch.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace GarroVia
{
    /// <summary>
    /// Imports one partition's reference tables from the XML files in its Import folder, one file
    /// per table named after it. Rows are matched by ext_id; each file runs in one transaction.
    /// </summary>
    internal class ImportService
    {
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private AppSettings appSettings;
        private Partitions currentPart;

        public ImportService(AppSettings appSettings, Partitions partition)
        {
            this.appSettings = appSettings;
            currentPart = partition;
        }

        public void StartImportPart()
        {
            string importPath = Utils.GetPartitionImportPath(appSettings, currentPart);
            // An empty import path is logged and the pass ends before storage or database is
            // touched.
            if (string.IsNullOrWhiteSpace(importPath))
            {
                logger.Error("Import folder is not configured, partition {0}", currentPart.name);
                return;
            }

            // Both are disposed at the end; the finally below disconnects the storage even after
            // an error.
            using (IFileStorage storage = StorageFactory.Create(appSettings))
            using (DbConnection connection = ConnectionUtils.GetConnection(appSettings))
            {
                try
                {
                    storage.Connect();
                    storage.SetWorkingDirectory(importPath);
                    connection.Open();

                    // The order keeps referenced tables ahead of the tables that refer to them.
                    bool imported = false;
                    // |= on bool evaluates its right side every time, so each file is tried even
                    // after one returns true.
                    imported |= ImportFile<agent_d>(storage, connection);
                    imported |= ImportFile<client_category_d>(storage, connection);
                    imported |= ImportFile<payment_type_d>(storage, connection);
                    imported |= ImportFile<price_type_d>(storage, connection);
                    imported |= ImportFile<client_d>(storage, connection);
                    imported |= ImportFile<client_agent_d>(storage, connection);
                    imported |= ImportFile<product_category_d>(storage, connection);
                    imported |= ImportFile<product_d>(storage, connection);
                    imported |= ImportFile<product_unit_d>(storage, connection);
                    imported |= ImportFile<product_price_d>(storage, connection);
                    imported |= ImportFile<stock_d>(storage, connection);
                    imported |= ImportFile<debt_d>(storage, connection);
                    imported |= ImportFile<route_d>(storage, connection);

                    if (imported)
                    {
                        // Local server time as text, written only when at least one file was
                        // imported.
                        currentPart.last_update_string = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        connection.Execute("update partitions set last_update_string = @last_update_string where id = @id",
                            new { currentPart.last_update_string, currentPart.id });
                    }
                    logger.Info("Partition '{0}' import completed", currentPart.name);
                }
                catch (Exception e)
                {
                    // Logged and not rethrown; files committed before the error keep their rows
                    // and hashes, and the rest wait for the next pass.
                    logger.Error(e, "Error importing partition '{0}'", currentPart.name);
                }
                finally
                {
                    storage.Disconnect();
                }
            }
        }

        /// <summary>
        /// Returns true when the file was there, was new by its hash, and was imported. A failed
        /// file is rolled back and its hash is not stored, so the next pass tries it again.
        /// </summary>
        private bool ImportFile<T>(IFileStorage storage, DbConnection connection) where T : class, new()
        {
            // The file is named after the row type's [Table] name, so a type whose table is client
            // reads client.xml.
            string table = typeof(T).GetCustomAttribute<TableAttribute>().Name;
            string fileName = table + ".xml";
            // No file means nothing to do for this table, and the method returns false.
            if (!storage.FileExists(fileName))
            {
                return false;
            }

            // One temp folder per partition id, so two partitions reading the same table name do
            // not share a temp file.
            var tmpRoot = Path.Combine(Path.GetTempPath(), "import_part_" + currentPart.id);
            Directory.CreateDirectory(tmpRoot);
            string tempFile = Path.Combine(tmpRoot, fileName);
            string text;
            try
            {
                storage.DownloadFile(tempFile, fileName);
                text = File.ReadAllText(tempFile);
            }
            finally
            {
                // The temp copy is removed even when the download or the read fails; only the text
                // in memory is used from here on.
                if (File.Exists(tempFile)) File.Delete(tempFile);
            }

            // The hash covers the whole text. An unchanged file returns false before any
            // transaction is opened, and its rows are not compared at all.
            string hash = Utils.GetHash(text);
            imp_file_hash fileHash = connection.QueryFirstOrDefault<imp_file_hash>(
                "select * from imp_file_hash where file_name = @fileName and part = @part", new { fileName, part = currentPart.id });
            if (fileHash != null && fileHash.hash == hash)
            {
                return false;
            }

            using (DbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    logger.Info("Importing file {0}, partition '{1}'", fileName, currentPart.name);
                    // Reflection ties this method to the row types. ext_id must exist, and equal
                    // must exist once a row matches a stored one, or the file fails and is rolled
                    // back. revision is optional, and tables without it get none.
                    PropertyInfo extIdProperty = typeof(T).GetProperty("ext_id");
                    PropertyInfo revisionProperty = typeof(T).GetProperty("revision");
                    MethodInfo equal = typeof(T).GetMethod("equal");

                    var stored = new Dictionary<string, T>();
                    foreach (T row in connection.Query<T>("select * from " + table + " where part = @part", new { part = currentPart.id }, transaction))
                    {
                        // A null ext_id is keyed as an empty string, so such rows share one slot
                        // and the last one read is kept.
                        stored[(string)extIdProperty.GetValue(row) ?? string.Empty] = row;
                    }

                    // 0 means no revision has been drawn yet. The counter is advanced only at the
                    // first changed row, so a file whose rows all match draws none, and all
                    // changed rows of one file share one value.
                    long revision = 0;
                    foreach (XElement rowElement in XDocument.Parse(text).Root.Elements("row"))
                    {
                        T item = ReadRow<T>(rowElement);
                        stored.TryGetValue((string)extIdProperty.GetValue(item) ?? string.Empty, out T old);
                        // Unchanged rows are skipped and keep their old revision, so the app does
                        // not receive them again.
                        if (old != null && (bool)equal.Invoke(item, new object[] { old }))
                        {
                            continue;
                        }

                        if (revisionProperty != null)
                        {
                            if (revision == 0)
                            {
                                revision = Utils.GetNextCounterValue(appSettings, connection, currentPart.id, Utils.CounterTypeImport, transaction);
                            }
                            revisionProperty.SetValue(item, revision);
                        }

                        // part is set from the current partition, never from the file.
                        typeof(T).GetProperty("part").SetValue(item, currentPart.id);
                        if (old == null)
                        {
                            connection.Insert(item, transaction);
                        }
                        else
                        {
                            // The stored row's id is copied over so that Update, which keys on id,
                            // overwrites that row.
                            typeof(T).GetProperty("id").SetValue(item, typeof(T).GetProperty("id").GetValue(old));
                            connection.Update(item, transaction);
                        }
                    }

                    // The hash is written in the same transaction as the rows, so it is kept only
                    // when they are.
                    if (fileHash == null)
                    {
                        connection.Insert(new imp_file_hash { file_name = fileName, hash = hash, part = currentPart.id }, transaction);
                    }
                    else
                    {
                        fileHash.hash = hash;
                        connection.Update(fileHash, transaction);
                    }

                    transaction.Commit();
                    return true;
                }
                catch (Exception e)
                {
                    // Not rethrown: the pass moves on to the next file.
                    transaction.Rollback();
                    logger.Error(e, "Error importing file {0}, partition '{1}'", fileName, currentPart.name);
                    return false;
                }
            }
        }

        /// <summary>
        /// Fills the row's properties from the child elements of the same name, in the forms that
        /// ExportService writes. id, part and revision are never read from the file.
        /// </summary>
        private static T ReadRow<T>(XElement rowElement) where T : new()
        {
            T item = new T();
            foreach (PropertyInfo property in typeof(T).GetProperties())
            {
                // A missing element leaves the property at its default.
                XElement element = rowElement.Element(property.Name);
                if (element == null || property.Name == "id" || property.Name == "part" || property.Name == "revision")
                {
                    continue;
                }

                string value = element.Value.Trim();
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (type == typeof(string))
                {
                    // Strings take the raw, untrimmed text, and an empty element gives an empty
                    // string, not null.
                    property.SetValue(item, element.Value);
                }
                else if (value.Length == 0)
                {
                    // Empty non-string values are skipped, leaving null for nullable types and the
                    // default otherwise.
                    continue;
                }
                else if (type == typeof(decimal))
                {
                    property.SetValue(item, Utils.StringDotToDecimal(value));
                }
                else if (type == typeof(DateTime))
                {
                    property.SetValue(item, Utils.StringXmlToDateTime(value));
                }
                else if (type == typeof(bool))
                {
                    // Only "1" or "true" in any case give true; any other text, such as "yes",
                    // gives false.
                    property.SetValue(item, value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // Other types, such as long or int, convert with the invariant culture, so
                    // "12" gives 12. Text that does not convert throws, and the whole file is
                    // rolled back.
                    property.SetValue(item, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                }
            }

            return item;
        }
    }
}
