/*
 * Writes each active partition's pending visits into one XML file per partition, together with
 * their inventory, payments and orders. It uploads that file through the configured file storage
 * and then marks the sent rows as exported. StartExport walks the partitions in turn and stores
 * each one in currentPart, which the other methods read for queries, file names and log text. The
 * XmlWriter field and the two id lists are shared state: the visit and order writers append into
 * the open writer and collect ids, and those ids become export flags only after the upload
 * succeeds. Stopped is checked between partitions, so a stop request lets the current partition
 * finish.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace GarroVia
{
    internal class ExportService
    {
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Open only inside the using block of StartExportVisitOrder; AddVisitToXml and
        /// AddOrderToXml write into it and must not be called outside that block.
        /// </summary>
        private XmlWriter writer;
        /// <summary>
        /// Set for the whole StartExport run and reset in its finally block, also when an exception
        /// ends the run.
        /// </summary>
        public bool isStarted;
        /// <summary>
        /// Read by CheckStopped before each partition; setting it to true ends the run at the next
        /// partition boundary, not in the middle of one.
        /// </summary>
        public bool Stopped;
        /// <summary>
        /// The partition being exported; its id filters the queries and names the temp folder, and
        /// its name appears in the log messages.
        /// </summary>
        public Partitions currentPart;
        /// <summary>
        /// Full local path of the XML being written, set by CreateTempFileExport and removed by
        /// DeleteTempFileExport.
        /// </summary>
        private string tempFileExport;
        /// <summary>
        /// Bare file name, reused as the remote name on upload.
        /// </summary>
        private string fileNameExport;
        private AppSettings appSettings;
        /// <summary>
        /// Ids of the visits and orders written to the current file; both lists are cleared at the
        /// start of each partition and after their flags are updated, so ids do not carry over to
        /// the next partition.
        /// </summary>
        List<long> ListExpVisit;
        List<long> ListExpOrder;
        /// <summary>
        /// Chosen once in the constructor from appSettings; the same instance is connected and
        /// disconnected around each upload.
        /// </summary>
        private IFileStorage _storage;

        public ExportService(AppSettings appSettings)
        {
            this.appSettings = appSettings;
            _storage = StorageFactory.Create(appSettings);
            ListExpVisit = new List<long>();
            ListExpOrder = new List<long>();
        }

        /// <summary>
        /// Loads the active partitions and exports each one on a single shared connection. Errors
        /// inside a partition are caught and logged by StartExportVisitOrder, so the loop
        /// continues; an exception raised here, including the one CheckStopped throws on a stop
        /// request, ends the run and is logged.
        /// </summary>
        public void StartExport()
        {
            try
            {
                Stopped = false;
                isStarted = true;
                using (var connection = ConnectionUtils.GetConnection(appSettings))
                {
                    connection.Open();
                    string parts = "select * from partitions where active = @activeTrue";
                    List<Partitions> dtpartition = connection.Query<Partitions>(parts, new { activeTrue = true }).ToList();

                    foreach (var d in dtpartition)
                    {
                        // Throws when Stopped is set, which jumps to the catch below and skips
                        // every remaining partition.
                        CheckStopped();
                        currentPart = d;
                        StartExportPart(connection);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "StartExport");
            }
            finally
            {
                isStarted = false;
            }
        }

        private void StartExportPart(System.Data.Common.DbConnection dbConnection)
        {
            StartExportVisitOrder(dbConnection);
        }

        /// <summary>
        /// Builds, uploads and flags the export for one partition. When the query returns no
        /// visits, no file is written and CreateTempFileExport is not called, so the counter is not
        /// requested either.
        /// </summary>
        private void StartExportVisitOrder(System.Data.Common.DbConnection dbConnection)
        {
            try
            {
                ListExpVisit.Clear();
                ListExpOrder.Clear();
                logger.Trace("Exporting partition {0}, requesting new data...", currentPart.name);
                // The first branch takes visits already marked exported that still have an
                // unexported order in this partition, matching doc_order.visit to
                // doc_visit.doc_number; the second branch takes every unexported visit. Example:
                // visit V1 was exported earlier and a new unexported order O2 now points to it, so
                // V1 is written again with O2 among its orders.
                string query = @"SELECT doc_visit.*
                             FROM doc_visit 
                             INNER JOIN(SELECT DISTINCT 
                                doc_order.visit 
                              FROM doc_order 
                              WHERE doc_order.doc_export = @exportFalse 
                              AND doc_order.part = @part) SubQuery 
                              ON doc_visit.doc_number = SubQuery.visit 
                            WHERE doc_visit.part = @part 
                            AND doc_visit.doc_export = @exportTrue  
                              UNION 
                            SELECT doc_visit.* 
                            FROM doc_visit 
                             WHERE part = @part 
                            AND doc_export = @exportFalse ";

                // The 120-second timeout applies to this query only; the per-visit queries use the
                // provider default.
                var _doc = dbConnection.Query<doc_visit_d>(query, new { exportFalse = false, exportTrue = true, part = currentPart.id }, commandTimeout: 120);

                if (_doc.Count() > 0)
                {
                    // Gets the file name from the counter and prepares the per-partition temp
                    // folder before the writer opens the file.
                    CreateTempFileExport(dbConnection);
                    try
                    {
                        var settingWrite = new XmlWriterSettings() { Indent = true, Encoding = System.Text.Encoding.UTF8 };
                        // Disposing the writer at the end of this block flushes and closes the
                        // file, which has to happen before CopyTempFileToServer reads it.
                        using (writer = XmlWriter.Create(tempFileExport, settingWrite))
                        {
                            writer.WriteStartDocument();
                            writer.WriteStartElement("extdata");
                            writer.WriteAttributeString("name", "galrevio");
                            foreach (var d in _doc)
                            {
                                logger.Info("Exporting visit {0}", d.doc_number);
                                AddVisitToXml(d, dbConnection);
                                // A visit id is added only after its whole element, including its
                                // orders, has been written.
                                ListExpVisit.Add(d.id);
                            }

                            writer.WriteEndElement();
                            writer.WriteEndDocument();
                        }

                        // Export flags are set only after a successful upload; when the upload
                        // fails the rows keep doc_export false and the next run selects them
                        // again.
                        if (CopyTempFileToServer())
                        {
                            logger.Info("Updating visits/orders export status, partition '{0}' ...", currentPart.name);

                            // For PostgreSQL the id list is sent as an array parameter and matched
                            // with = ANY; for other providers Dapper expands IN @ids into one
                            // parameter per id.
                            string idCondition = ConnectionUtils.IsPostgreSql(appSettings) ? "= ANY(@ids)" : "IN @ids";

                            if (ListExpOrder.Any())
                            {
                                string qord = @"UPDATE doc_order SET 
                                                        doc_export = @doc_export, 
                                                        doc_export_date = @doc_export_date 
                                                      WHERE id " + idCondition;

                                // Orders are flagged before visits, and each UPDATE stamps the
                                // local time at which that statement runs.
                                _ = dbConnection.Execute(qord, new { doc_export = true, doc_export_date = DateTime.Now, ids = ListExpOrder });
                                ListExpOrder.Clear();
                            }

                            if (ListExpVisit.Any())
                            {
                                string qvis = @"UPDATE doc_visit SET 
                                                        doc_export = @doc_export, 
                                                        doc_export_date = @doc_export_date 
                                                      WHERE id " + idCondition;

                                _ = dbConnection.Execute(qvis, new { doc_export = true, doc_export_date = DateTime.Now, ids = ListExpVisit });
                                ListExpVisit.Clear();
                            }
                        }
                    }
                    finally
                    {
                        // Runs whether or not the upload succeeded, so the local file is removed
                        // after each attempt.
                        DeleteTempFileExport();
                    }
                }

                logger.Info("Partition '{0}' export completed", currentPart.name);
            }
            catch (Exception e)
            {
                logger.Error(e, string.Format("Error exporting partition '{0}'", currentPart.name));
            }
        }

        /// <summary>
        /// Writes one visit element whose children always come in this order: header, inventory,
        /// payments, orders. Runs three more queries per visit on the caller's connection and
        /// appends each written order id to ListExpOrder.
        /// </summary>
        private void AddVisitToXml(doc_visit_d doc, System.Data.Common.DbConnection dbConnection)
        {

            writer.WriteStartElement("visit");

            writer.WriteStartElement("header");
            writer.WriteElementString("doc_number", doc.doc_number);
            writer.WriteElementString("doc_date", Utils.DateTimeToStringXml(doc.doc_date));
            writer.WriteElementString("client_id", doc.client_id);
            writer.WriteElementString("comment", doc.comment);
            writer.WriteElementString("agent_id", doc.agent_id);
            writer.WriteElementString("gps_lat", doc.gps_lat);
            writer.WriteElementString("gps_lon", doc.gps_lon);
            // A missing satellite count is passed as null, and XmlWriter then writes an empty
            // element; null string fields above are written the same way.
            writer.WriteElementString("gps_sat", doc.gps_sat.HasValue ? doc.gps_sat.Value.ToString() : null);
            writer.WriteElementString("gps_time", Utils.DateTimeToStringXml(doc.gps_time));
            writer.WriteEndElement();

            string qinv = "select * from doc_visit_prod where doc_id = @doc_id";
            var _inv = dbConnection.Query<doc_visit_prod_d>(qinv, new { doc_id = doc.id });

            writer.WriteStartElement("inventory");
            foreach (var r in _inv)
            {
                writer.WriteStartElement("row");
                writer.WriteElementString("product_id", r.product_id);
                writer.WriteStartElement("qty");
                // Null quantities and amounts are written as 0, so these elements always hold a
                // number.
                writer.WriteValue(r.qty.GetValueOrDefault());
                writer.WriteEndElement();
                writer.WriteStartElement("qty_display");
                writer.WriteValue(r.qty_display.GetValueOrDefault());
                writer.WriteEndElement();
                writer.WriteElementString("unit_id", r.unit_id);
                writer.WriteElementString("unit_name", r.unit_name);
                writer.WriteStartElement("coefficient");
                // A missing coefficient is written as 1 rather than 0, unlike the other numeric
                // fields.
                writer.WriteValue(r.coefficient.GetValueOrDefault(1M));
                writer.WriteEndElement();
                writer.WriteElementString("base_unit_name", r.base_unit_name);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            string qpay = "select * from doc_visit_payments where doc_id = @doc_id";
            var _pay = dbConnection.Query<doc_visit_payments_d>(qpay, new { doc_id = doc.id });

            writer.WriteStartElement("payments");
            foreach (var d in _pay)
            {
                writer.WriteStartElement("row");
                writer.WriteElementString("doc_number", d.doc_number);
                writer.WriteElementString("doc_date", Utils.DateTimeToStringXml(d.doc_date));
                writer.WriteStartElement("doc_sum");
                writer.WriteValue(d.doc_sum.GetValueOrDefault());
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            // Selects every order of the visit in this partition, exported or not, so a visit sent
            // again carries all its orders, and all of them are flagged afterwards.
            string qord = "select * from doc_order WHERE visit = @visit AND part = @part";
            var _ord = dbConnection.Query<doc_order_d>(qord, new { visit = doc.doc_number, part = currentPart.id });

            writer.WriteStartElement("orders");

            foreach (var d in _ord)
            {
                logger.Info("Exporting order {0}", d.doc_number);
                AddOrderToXml(d, dbConnection);
                ListExpOrder.Add(d.id);
            }

            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one order element inside the visit's orders element, containing header, items and
        /// returns; item and return rows each come from their own query keyed by the order id.
        /// </summary>
        private void AddOrderToXml(doc_order_d order, System.Data.Common.DbConnection dbConnection)
        {
            writer.WriteStartElement("order");

            writer.WriteStartElement("header");
            writer.WriteElementString("doc_number", order.doc_number);
            writer.WriteElementString("doc_date", Utils.DateTimeToStringXml(order.doc_date));
            writer.WriteElementString("doc_delivery", Utils.DateTimeToStringXml(order.doc_delivery));
            writer.WriteElementString("client_id", order.client_id);
            writer.WriteElementString("price_id", order.price_id);
            writer.WriteElementString("payment_id", order.payment_id);
            writer.WriteElementString("comment", order.comment);
            writer.WriteElementString("agent_id", order.agent_id);
            writer.WriteStartElement("doc_sum");
            writer.WriteValue(order.doc_sum.GetValueOrDefault());
            writer.WriteEndElement();
            // Booleans go through Utils.BoolToStringInt rather than WriteValue, so their text is
            // whatever that helper returns.
            writer.WriteElementString("main_warehouse", Utils.BoolToStringInt(order.main_warehouse));
            writer.WriteElementString("call_phone", Utils.BoolToStringInt(order.call_phone));
            writer.WriteElementString("return_status", Utils.BoolToStringInt(order.return_status));
            writer.WriteEndElement();

            writer.WriteStartElement("items");
            string qitem = "select * from doc_order_items where doc_id = @doc_id";
            var _ite = dbConnection.Query<doc_order_items_d>(qitem, new { doc_id = order.id });
            foreach (var r in _ite)
            {
                writer.WriteStartElement("row");
                writer.WriteElementString("product_id", r.product_id);
                writer.WriteStartElement("qty");
                writer.WriteValue(r.qty.GetValueOrDefault());
                writer.WriteEndElement();
                writer.WriteStartElement("qty_display");
                writer.WriteValue(r.qty_display.GetValueOrDefault());
                writer.WriteEndElement();
                writer.WriteStartElement("price");
                writer.WriteValue(r.price.GetValueOrDefault());
                writer.WriteEndElement();
                writer.WriteStartElement("discount");
                writer.WriteValue(r.discount.GetValueOrDefault());
                writer.WriteEndElement();
                writer.WriteElementString("is_markup", Utils.BoolToStringInt(r.is_markup));
                writer.WriteStartElement("row_sum");
                writer.WriteValue(r.row_sum.GetValueOrDefault());
                writer.WriteEndElement();
                writer.WriteElementString("unit_id", r.unit_id);
                writer.WriteElementString("unit_name", r.unit_name);
                writer.WriteStartElement("coefficient");
                writer.WriteValue(r.coefficient.GetValueOrDefault(1M));
                writer.WriteEndElement();
                writer.WriteElementString("base_unit_name", r.base_unit_name);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();


            // The returns element is always written, left empty when the order has no return rows;
            // items, inventory and payments behave the same way.
            writer.WriteStartElement("returns");
            string qret = "select * from doc_order_return where doc_id = @doc_id";
            var _ret = dbConnection.Query<doc_order_return>(qret, new { doc_id = order.id });
            foreach (var r in _ret)
            {
                writer.WriteStartElement("row");
                writer.WriteElementString("product_id", r.product_id);
                writer.WriteStartElement("qty");
                writer.WriteValue(r.qty.GetValueOrDefault());
                writer.WriteEndElement();
                writer.WriteStartElement("qty_display");
                writer.WriteValue(r.qty_display.GetValueOrDefault());
                writer.WriteEndElement();
                writer.WriteStartElement("price");
                writer.WriteValue(r.price.GetValueOrDefault());
                writer.WriteEndElement();
                writer.WriteStartElement("row_sum");
                writer.WriteValue(r.row_sum.GetValueOrDefault());
                writer.WriteEndElement();
                writer.WriteElementString("unit_id", r.unit_id);
                writer.WriteElementString("unit_name", r.unit_name);
                writer.WriteStartElement("coefficient");
                writer.WriteValue(r.coefficient.GetValueOrDefault(1M));
                writer.WriteEndElement();
                writer.WriteElementString("base_unit_name", r.base_unit_name);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// The file name comes from the partition's export counter, for example counter 17 gives
        /// export17.xml. Each partition has its own temp folder, so partitions do not clash.
        /// </summary>
        private void CreateTempFileExport(System.Data.Common.DbConnection dbConnection)
        {
            long counter = Utils.GetNextCounterValue(appSettings, dbConnection, currentPart.id, Utils.CounterTypeExport);
            fileNameExport = "export" + counter + ".xml";
            var tmpRoot = Path.Combine(Path.GetTempPath(), "export_part_" + currentPart.id);
            Directory.CreateDirectory(tmpRoot);
            tempFileExport = Path.Combine(tmpRoot, fileNameExport);
            // Removes any leftover file of the same name in the partition folder before the writer
            // creates it.
            if (File.Exists(tempFileExport)) File.Delete(tempFileExport);
        }

        private void DeleteTempFileExport()
        {
            if (File.Exists(tempFileExport))
            {
                File.Delete(tempFileExport);
            }
        }

        /// <summary>
        /// Uploads the finished file into the partition's export folder and reports the outcome as
        /// a bool instead of throwing. An unconfigured folder, a folder that does not exist, or any
        /// connect or upload exception returns false; Disconnect runs in every case, including the
        /// early returns.
        /// </summary>
        private bool CopyTempFileToServer()
        {
            try
            {
                _storage.Connect();
                string path = Utils.GetPartitionExportPath(appSettings, currentPart);
                if (string.IsNullOrWhiteSpace(path))
                {
                    logger.Error("Export folder is not configured, partition {0}", currentPart.name);
                    return false;
                }

                if (!_storage.DirectoryExists(path))
                {
                    logger.Error("Partition {0}, directory {1} not found", currentPart.name, path);
                    return false;
                }

                _storage.SetWorkingDirectory(path);
                // Uploaded under the bare file name, relative to the working directory set on the
                // line above.
                _storage.UploadFile(tempFileExport, fileNameExport);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error copying file {0} to server, partition {1}", tempFileExport, currentPart.name);
                return false;
            }
            finally
            {
                _storage.Disconnect();
            }
        }

        private void CheckStopped()
        {
            if (Stopped)
            {
                throw new Exception("Thread stopped");
            }
        }
    }
}
