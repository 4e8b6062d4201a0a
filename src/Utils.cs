/*
 * Static helpers shared across the service: per-partition exchange paths for either local folders
 * or a remote store, culture-fixed conversions of decimals, booleans and dates to and from text, a
 * hex MD5 digest, small string and time formatters, and a database-side counter that hands out the
 * next number per partition and counter type.
 */
using Dapper;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace GarroVia
{
    internal class Utils
    {
        static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        public const int CounterTypeImport = 1;
        public const int CounterTypeExport = 2;

        public static string StartPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// exchangeMode 1 yields a slash-separated remote path with no leading or trailing slash,
        /// e.g. folder "\Shop\A\" gives "Shop/A"; any other mode needs localExchangeRoot and
        /// returns an absolute local path. Path.Combine ignores the root when the folder name is
        /// itself rooted, so an absolute folder name is used as is. An empty result means not
        /// configured.
        /// </summary>
        public static string GetPartitionExchangePath(AppSettings settings, Partitions partition)
        {
            if (settings == null || partition == null)
            {
                return string.Empty;
            }

            string exchangeFolderName = (partition.exchange_folder_name ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(exchangeFolderName))
            {
                return string.Empty;
            }

            if (settings.exchangeMode == 1)
            {
                return CombineRemotePath(exchangeFolderName);
            }

            string root = (settings.localExchangeRoot ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(root))
            {
                return string.Empty;
            }

            return Path.GetFullPath(Path.Combine(root, exchangeFolderName));
        }

        public static string GetPartitionImportPath(AppSettings settings, Partitions partition)
        {
            return CombineExchangeSubfolder(settings, partition, "Import");
        }

        public static string GetPartitionExportPath(AppSettings settings, Partitions partition)
        {
            return CombineExchangeSubfolder(settings, partition, "Export");
        }

        /// <summary>
        /// A non-empty exchange path implies settings is not null, so it can be dereferenced here.
        /// Example: root "D:\ex" and folder "Shop" give "D:\ex\Shop\Import".
        /// </summary>
        private static string CombineExchangeSubfolder(AppSettings settings, Partitions partition, string subfolderName)
        {
            string exchangePath = GetPartitionExchangePath(settings, partition);
            if (string.IsNullOrWhiteSpace(exchangePath))
            {
                return string.Empty;
            }

            if (settings.exchangeMode == 1)
            {
                return CombineRemotePath(exchangePath, subfolderName);
            }

            return Path.GetFullPath(Path.Combine(exchangePath, subfolderName));
        }

        /// <summary>
        /// Turns backslashes into slashes, strips slashes at each part's ends and drops blank
        /// parts; inner doubled slashes are kept.
        /// </summary>
        private static string CombineRemotePath(params string[] parts)
        {
            var items = new List<string>();
            foreach (string part in parts)
            {
                if (string.IsNullOrWhiteSpace(part))
                {
                    continue;
                }

                string normalized = part.Replace("\\", "/").Trim('/');
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    items.Add(normalized);
                }
            }

            return string.Join("/", items);
        }

        /// <summary>
        /// Reads the file version attribute, not the assembly version; returns "Unknown" when there
        /// is no entry assembly or attribute.
        /// </summary>
        public static string GetServiceVersion()
        {
            Assembly? assembly = Assembly.GetEntryAssembly();
            if (assembly == null)
            {
                return "Unknown";
            }
            var fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
            if (fileVersion == null)
            {
                return "Unknown";
            }
            return fileVersion.Version ?? "Unknown";
        }

        /// <summary>
        /// Returns 32 uppercase hex characters, since BitConverter writes uppercase pairs joined by
        /// hyphens that are then removed.
        /// </summary>
        public static string GetHash(string input)
        {
            using var md5 = MD5.Create();
            byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            return BitConverter.ToString(hashBytes).Replace("-", "");
        }

        /// <summary>
        /// Always four decimals, '.' separator and no grouping: 1234.5 gives "1234.5000"; null
        /// gives "0".
        /// </summary>
        public static string DecimalToStringDot(decimal? nullable)
        {
            if (nullable == null) return "0";

            NumberFormatInfo nfi = new CultureInfo("en-US", false).NumberFormat;
            nfi.NumberDecimalSeparator = ".";
            nfi.NumberGroupSeparator = "";
            nfi.NumberDecimalDigits = 4;
            return nullable.Value.ToString("N", nfi);
        }

        /// <summary>
        /// Both null and false give "0".
        /// </summary>
        public static string BoolToStringInt(bool? value)
        {
            return value == true ? "1" : "0";
        }

        /// <summary>
        /// Any parse failure, including null input, returns 0 rather than throwing, so callers
        /// cannot tell a bad value from zero.
        /// </summary>
        public static decimal StringDotToDecimal(string stDecimal)
        {
            try
            {
                NumberFormatInfo nfi = new CultureInfo("en-US", false).NumberFormat;
                nfi.NumberDecimalSeparator = ".";
                nfi.NumberGroupSeparator = "";
                nfi.NumberDecimalDigits = 4;
                return decimal.Parse(stDecimal, nfi);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The format has no fraction or offset, so milliseconds and time zone are dropped; null
        /// gives an empty string.
        /// </summary>
        public static string DateTimeToStringXml(DateTime? nullable)
        {
            if (nullable == null) return "";
            return nullable.Value.ToString("yyyy-MM-dd'T'HH:mm:ss");
        }

        /// <summary>
        /// Parsed with the invariant culture. A failed parse leaves convertedDate at
        /// DateTime.MinValue, so it returns null just like values below the 1753 bound; empty text
        /// also returns null.
        /// </summary>
        public static DateTime? StringXmlToDateTime(string stDateTime)
        {
            try
            {
                if (stDateTime.Length == 0)
                    return null;

                var culture = CultureInfo.InvariantCulture;
                DateTime.TryParseExact(stDateTime, "yyyy-MM-dd'T'HH:mm:ss", culture, System.Globalization.DateTimeStyles.None, out var convertedDate);

                if (convertedDate == DateTime.MinValue || convertedDate < new DateTime(1753, 1, 1))
                    return null;

                return convertedDate;
            }
            catch (Exception e)
            {
                logger.Error(e, "StringXmlToDateTime error: '{0}'", stDateTime);
                return null;
            }
        }

        /// <summary>
        /// Cuts to at most length characters; shorter strings come back unchanged.
        /// </summary>
        public static string Truncate(string source, int length)
        {
            if (source.Length > length)
            {
                source = source.Substring(0, length);
            }

            return source;
        }

        /// <summary>
        /// Prints hours, minutes, seconds and hundredths: 1 h 2 min 3.456 s gives "01:02:03.45".
        /// Days are not printed, so 25 h shows as "01".
        /// </summary>
        public static string FrmElapsedTime(TimeSpan ts)
        {
            return String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
        }

        /// <summary>
        /// Increments and returns the counter for (partId, CounterType) in one statement, creating
        /// it with 1 on first use, so the first call returns 1 and later calls 2, 3 and so on. The
        /// PostgreSQL and MySQL forms need a unique key over (part, counter_type). Any provider not
        /// detected as PostgreSQL or MySQL gets the SQL Server MERGE. Pass transaction when db has
        /// one open so the command joins it.
        /// </summary>
        public static long GetNextCounterValue(AppSettings appSettings, DbConnection db, long partId, int CounterType, DbTransaction? transaction = null)
        {
            string query = "";

            if (ConnectionUtils.IsPostgreSql(appSettings))
            {
                // PostgreSQL: Atomic upsert
                query = @"INSERT INTO app_counters (part, counter_type, counter_value)
                VALUES (@part, @type, 1)
                ON CONFLICT (part, counter_type) 
                DO UPDATE SET counter_value = app_counters.counter_value + 1
                RETURNING counter_value;";
            }
            else if (ConnectionUtils.IsMySql(appSettings))
            {
                // MySQL: Atomic upsert with LAST_INSERT_ID()
                query = @"INSERT INTO app_counters (part, counter_type, counter_value)
                VALUES (@part, @type, LAST_INSERT_ID(1))
                ON DUPLICATE KEY UPDATE counter_value = LAST_INSERT_ID(counter_value + 1);
                SELECT LAST_INSERT_ID();";
            }
            else
            {
                // Microsoft SQL: MERGE with OUTPUT; HOLDLOCK keeps it atomic for a new key
                query = @"MERGE app_counters WITH (HOLDLOCK) AS target
                USING (SELECT @part AS part, @type AS counter_type) AS source
                ON (target.part = source.part AND target.counter_type = source.counter_type)
                WHEN MATCHED THEN 
                    UPDATE SET counter_value = target.counter_value + 1
                WHEN NOT MATCHED THEN 
                    INSERT (part, counter_type, counter_value) 
                    VALUES (source.part, source.counter_type, 1)
                OUTPUT inserted.counter_value;";
            }

            // For MySQL, LAST_INSERT_ID(expr) stores the new value for this connection, and the
            // trailing SELECT returns it as the single row read here.
            return db.QuerySingle<long>(query, new { part = partId, type = CounterType }, transaction);
        }

    }
}
