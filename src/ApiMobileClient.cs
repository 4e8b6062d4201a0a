/*
 * Answers the mobile app's data calls for one partition over a single database connection that the
 * constructor opens and Dispose closes. CheckAuthorization is the only place agentContext is set,
 * so it must succeed before GetRoutes, SaveOrder or SaveVisit, which read the agent from it. Each
 * Get method loads the partition's rows of one table whose revision is above the one the app
 * sends. It turns reference columns from ext_ids into local row ids through maps built by
 * LoadIdMap and returns JSON text. SaveOrder and SaveVisit go the other way: FindExtId turns the
 * app's ids back into ext_ids, and a header row and its line rows are written in one transaction.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;

namespace GarroVia
{
    /// <summary>
    /// Serves one API request for one partition: checks the agent, hands out the reference rows
    /// changed since a revision, and stores the orders and visits the app posts. The rows keep
    /// back-office ext_ids; the app gets and sends this database's ids.
    /// </summary>
    internal class ApiMobileClient : IDisposable
    {
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One open connection serves every call of the instance until Dispose.
        /// </summary>
        private readonly DbConnection connection;
        private readonly Partitions partition;
        /// <summary>
        /// Null until CheckAuthorization succeeds; GetRoutes, SaveOrder and SaveVisit read Agent
        /// from it.
        /// </summary>
        private HttpAgentContext agentContext;

        /// <summary>
        /// The caller owns the open connection and must Dispose the client. The partition row is
        /// read once here and reused for every later filter and setting.
        /// </summary>
        public ApiMobileClient(long partitionId, AppSettings appSettings)
        {
            connection = ConnectionUtils.GetConnection(appSettings);
            connection.Open();
            partition = connection.Get<Partitions>(partitionId);
        }

        public void CheckAuthorization(string username, string password, HttpClientMeta clientMeta)
        {
            // The same 401 answers both an unknown login and a wrong password; user_pass is
            // compared as plain text with ordinal equality.
            agent_d agent = connection.QueryFirstOrDefault<agent_d>(
                "select * from agent where part = @part and user_login = @username", new { part = partition.id, username });
            if (agent == null || agent.user_pass != password)
            {
                throw new HttpApiException(401, "Invalid login or password");
            }

            // A client version that cannot be read counts as lower than the required one.
            if (Version.TryParse(partition.min_vers, out Version minVersion) &&
                (!Version.TryParse(clientMeta.AppVersion, out Version appVersion) || appVersion < minVersion))
            {
                // Versions compare part by part as numbers, so with min_vers 1.2 an app at 1.10
                // passes because its minor part 10 is above 2. A min_vers that does not parse
                // switches the check off.
                throw new HttpApiException(403, "Application version " + clientMeta.AppVersion + " is lower than required " + partition.min_vers);
            }

            // A protocol version that is missing or not an integer is stored as 0.
            agentContext = new HttpAgentContext
            {
                Partition = partition,
                Agent = agent,
                ProtocolVersion = int.TryParse(clientMeta.ProtocolVersion, out int protocolVersion) ? protocolVersion : 0
            };
        }

        public RevisionResponse GetRevision()
        {
            // When there is no import counter row for the partition, the revision is 0.
            long? revision = connection.QueryFirstOrDefault<long?>(
                "select counter_value from app_counters where part = @part and counter_type = @type",
                new { part = partition.id, type = Utils.CounterTypeImport });
            return new RevisionResponse { revision = revision ?? 0 };
        }

        public SettingsResponse GetSettings()
        {
            return new SettingsResponse
            {
                arch_depth = partition.arch_depth,
                visit_auto_gps = partition.visit_auto_gps,
                visit_bloc_wo_gps = partition.visit_bloc_wo_gps,
                check_coordinate = partition.check_coordinate,
                use_discount = partition.use_discount,
                app_currency = partition.app_currency
            };
        }

        public string GetClients(long revision)
        {
            // The maps cover the whole table, not just changed rows, because a changed client may
            // point at a category, price or payment type that has not changed since the app's
            // revision.
            var categories = LoadIdMap("client_category");
            var prices = LoadIdMap("price_type");
            var payments = LoadIdMap("payment_type");
            // A reference whose ext_id is null or has no row in this partition becomes null rather
            // than failing: a client with category_id "C7" and no category "C7" goes out with
            // category_id null.
            return JsonSerializer.Serialize(LoadRows<client_d>("client", revision).Select(r => new client_upl
            {
                id = r.id,
                name = r.name,
                address = r.address,
                category_id = FindId(categories, r.category_id),
                price_id = FindId(prices, r.price_id),
                payment_id = FindId(payments, r.payment_id),
                comment = r.comment,
                contact = r.contact,
                phone = r.phone,
                gps_lat = r.gps_lat,
                gps_lon = r.gps_lon,
                ext_id = r.ext_id,
                deleted = r.deleted
            }));
        }

        public string GetClientCategories(long revision)
        {
            // Rows go out as read, with no id translation; the same holds for payment types, price
            // types and stocks.
            return JsonSerializer.Serialize(LoadRows<client_category_d>("client_category", revision));
        }

        public string GetPaymentTypes(long revision)
        {
            return JsonSerializer.Serialize(LoadRows<payment_type_d>("payment_type", revision));
        }

        public string GetPriceTypes(long revision)
        {
            return JsonSerializer.Serialize(LoadRows<price_type_d>("price_type", revision));
        }

        public string GetProducts(long revision)
        {
            var categories = LoadIdMap("product_category");
            // Unit ids are not mapped through a table but parsed by UnitCode: "796" gives 796,
            // while a code such as "pcs" or a null gives null.
            return JsonSerializer.Serialize(LoadRows<product_d>("product", revision).Select(r => new product_upl
            {
                id = r.id,
                name = r.name,
                base_unit_id = UnitCode(r.base_unit_id),
                main_unit_id = UnitCode(r.main_unit_id),
                category_id = FindId(categories, r.category_id),
                sort = r.sort,
                sku = r.sku,
                deleted = r.deleted
            }));
        }

        public string GetProductUnits(long revision)
        {
            var products = LoadIdMap("product");
            // product_id is resolved against the whole product table, so a changed unit of an
            // unchanged product still gets its product's id.
            return JsonSerializer.Serialize(LoadRows<product_unit_d>("product_unit", revision).Select(r => new product_unit_upl
            {
                id = r.id,
                name = r.name,
                unit_id = UnitCode(r.unit_id),
                coefficient = r.coefficient,
                product_id = FindId(products, r.product_id),
                deleted = r.deleted
            }));
        }

        public string GetProductPrices(long revision)
        {
            var prices = LoadIdMap("price_type");
            var products = LoadIdMap("product");
            return JsonSerializer.Serialize(LoadRows<product_price_d>("product_price", revision).Select(r => new product_price_upl
            {
                id = r.id,
                price_id = FindId(prices, r.price_id),
                product_id = FindId(products, r.product_id),
                price = r.price,
                deleted = r.deleted
            }));
        }

        public string GetProductCategories(long revision)
        {
            var categories = LoadIdMap("product_category");
            // parent_id is looked up in the same table's map; a parent that has no row leaves
            // null.
            return JsonSerializer.Serialize(LoadRows<product_category_d>("product_category", revision).Select(r => new product_category_upl
            {
                id = r.id,
                name = r.name,
                parent_id = FindId(categories, r.parent_id),
                deleted = r.deleted
            }));
        }

        public string GetStocks(long revision)
        {
            return JsonSerializer.Serialize(LoadRows<stock_d>("stock", revision));
        }

        public string GetDebts(long revision)
        {
            var clients = LoadIdMap("client");
            // An unmatched client gives 0 here instead of null, unlike the references in
            // GetClients.
            return JsonSerializer.Serialize(LoadRows<debt_d>("debt", revision).Select(r => new debt_upl
            {
                id = r.id,
                client_id = FindId(clients, r.client_id) ?? 0,
                doc_number = r.doc_number,
                doc_date = r.doc_date,
                doc_name = r.doc_name,
                doc_sum = r.doc_sum,
                debt_sum = r.debt_sum,
                paid_sum = r.paid_sum,
                deleted = r.deleted
            }));
        }

        public string GetRoutes(long revision)
        {
            var clients = LoadIdMap("client");
            // Routes are also limited to the signed-in agent. route.agent_id holds the agent's
            // ext_id, not its row id, so agentContext must already be set.
            var rows = connection.Query<route_d>(
                "select * from route where part = @part and revision > @revision and agent_id = @agent_id order by id",
                new { part = partition.id, revision, agent_id = agentContext.Agent.ext_id });
            return JsonSerializer.Serialize(rows.Select(r => new route_upl
            {
                id = r.id,
                client_id = FindId(clients, r.client_id) ?? 0,
                visit_date = r.visit_date,
                sort = r.sort,
                deleted = r.deleted
            }));
        }

        public void SaveOrder(OrderRequest request)
        {
            // A blank or missing doc_number is refused with 400 before any row is written.
            if (string.IsNullOrWhiteSpace(request.doc_number))
            {
                throw new HttpApiException(400, "doc_number is required");
            }

            // An exception from any insert leaves the using block without Commit, and disposing an
            // uncommitted transaction rolls it back, so no header is kept without its lines.
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                // Insert returns the new key, used below as doc_id of every line. FindExtId gets
                // the transaction because its query runs on the same connection while it is open.
                // An app id that matches no row of this partition stores a null ext_id without an
                // error.
                long docId = connection.Insert(new doc_order_d
                {
                    doc_number = request.doc_number,
                    doc_date = Utils.StringXmlToDateTime(request.doc_date ?? string.Empty),
                    doc_delivery = Utils.StringXmlToDateTime(request.doc_delivery ?? string.Empty),
                    client_id = FindExtId("client", request.client_id, transaction),
                    price_id = FindExtId("price_type", request.price_id, transaction),
                    payment_id = FindExtId("payment_type", request.payment_id, transaction),
                    comment = request.comment,
                    agent_id = agentContext.Agent.ext_id,
                    doc_import_date = DateTime.Now,
                    doc_export = false,
                    doc_sum = request.doc_sum,
                    visit = request.visit,
                    part = partition.id,
                    main_warehouse = request.main_warehouse,
                    call_phone = request.call_phone,
                    return_status = request.return_status
                }, transaction);

                // A null items list is taken as empty, so an order can be saved with a header
                // only.
                foreach (OrderItemRequest item in request.items ?? new List<OrderItemRequest>())
                {
                    // unit_id goes back as text, the reverse of UnitCode: unit 796 is stored as
                    // "796".
                    connection.Insert(new doc_order_items_d
                    {
                        doc_id = docId,
                        product_id = FindExtId("product", item.product_id, transaction),
                        qty = item.qty,
                        qty_display = item.qty_display,
                        price = item.price,
                        row_sum = item.row_sum,
                        part = partition.id,
                        unit_id = item.unit_id.ToString(),
                        unit_name = item.unit_name,
                        coefficient = item.coefficient,
                        base_unit_name = item.base_unit_name,
                        discount = item.discount,
                        is_markup = item.is_markup
                    }, transaction);
                }

                // Returned goods go to their own table, keyed to the same docId; a null list gives
                // none.
                foreach (OrderReturnRequest item in request.returns ?? new List<OrderReturnRequest>())
                {
                    connection.Insert(new doc_order_return
                    {
                        doc_id = docId,
                        product_id = FindExtId("product", item.product_id, transaction),
                        qty = item.qty,
                        qty_display = item.qty_display,
                        price = item.price,
                        row_sum = item.row_sum,
                        part = partition.id,
                        unit_id = item.unit_id.ToString(),
                        unit_name = item.unit_name,
                        coefficient = item.coefficient,
                        base_unit_name = item.base_unit_name
                    }, transaction);
                }

                transaction.Commit();
            }
            // Logged only after Commit has succeeded.
            logger.Info("Order {0} saved, partition '{1}', agent '{2}'", request.doc_number, partition.name, agentContext.Agent.user_login);
        }

        public void SaveVisit(VisitRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.doc_number))
            {
                throw new HttpApiException(400, "doc_number is required");
            }

            // Same pattern as SaveOrder: the visit header, its products and its payments are kept
            // together or not at all.
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                long docId = connection.Insert(new doc_visit_d
                {
                    doc_number = request.doc_number,
                    doc_date = Utils.StringXmlToDateTime(request.doc_date ?? string.Empty),
                    client_id = FindExtId("client", request.client_id, transaction),
                    comment = request.comment,
                    gps_lat = request.gps_lat,
                    gps_lon = request.gps_lon,
                    gps_sat = request.gps_sat,
                    gps_time = Utils.StringXmlToDateTime(request.gps_time ?? string.Empty),
                    agent_id = agentContext.Agent.ext_id,
                    doc_import_date = DateTime.Now,
                    doc_export = false,
                    part = partition.id
                }, transaction);

                foreach (VisitProductRequest item in request.products ?? new List<VisitProductRequest>())
                {
                    connection.Insert(new doc_visit_prod_d
                    {
                        doc_id = docId,
                        product_id = FindExtId("product", item.product_id, transaction),
                        qty = item.qty,
                        qty_display = item.qty_display,
                        part = partition.id,
                        unit_id = item.unit_id.ToString(),
                        unit_name = item.unit_name,
                        coefficient = item.coefficient,
                        base_unit_name = item.base_unit_name
                    }, transaction);
                }

                // Each payment carries its own doc_number and date, parsed separately from the
                // visit's.
                foreach (VisitPaymentRequest payment in request.payments ?? new List<VisitPaymentRequest>())
                {
                    connection.Insert(new doc_visit_payments_d
                    {
                        doc_id = docId,
                        doc_number = payment.doc_number,
                        doc_date = Utils.StringXmlToDateTime(payment.doc_date ?? string.Empty),
                        doc_sum = payment.doc_sum,
                        part = partition.id
                    }, transaction);
                }

                transaction.Commit();
            }
            logger.Info("Visit {0} saved, partition '{1}', agent '{2}'", request.doc_number, partition.name, agentContext.Agent.user_login);
        }

        public void Dispose()
        {
            // Closing the connection ends the instance; no call works after this.
            connection.Dispose();
        }

        private List<T> LoadRows<T>(string table, long revision)
        {
            // The table name is joined into the SQL text, so callers pass only this class's fixed
            // table names. The strict > means an app holding revision 42 gets rows from 43 up, not
            // the 42 rows again; order by id keeps the output order stable.
            return connection.Query<T>("select * from " + table + " where part = @part and revision > @revision order by id",
                new { part = partition.id, revision }).ToList();
        }

        /// <summary>
        /// Maps each ext_id of the partition's table to its row id.
        /// </summary>
        private Dictionary<string, long> LoadIdMap(string table)
        {
            var map = new Dictionary<string, long>();
            // Rows with a null ext_id are left out; if two rows share an ext_id, the one read last
            // wins.
            foreach (select_ext_id row in connection.Query<select_ext_id>("select id, ext_id from " + table + " where part = @part", new { part = partition.id }))
            {
                if (row.ext_id != null)
                {
                    map[row.ext_id] = row.id;
                }
            }
            return map;
        }

        private static long? FindId(Dictionary<string, long> map, string? extId)
        {
            // Null for a null ext_id or for one with no row in the map.
            return extId != null && map.TryGetValue(extId, out long id) ? id : null;
        }

        private static long? UnitCode(string? unitId)
        {
            // long.TryParse fails on null, empty or non-numeric text, which gives null.
            return long.TryParse(unitId, out long code) ? code : null;
        }

        private string? FindExtId(string table, long id, DbTransaction transaction)
        {
            // The part filter keeps an id from another partition from resolving; no match gives
            // null.
            return connection.QueryFirstOrDefault<string>("select ext_id from " + table + " where id = @id and part = @part",
                new { id, part = partition.id }, transaction);
        }
    }
}
