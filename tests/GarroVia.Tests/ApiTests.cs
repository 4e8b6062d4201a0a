/*
 * Exercises the HTTP API end to end against both database types (1 and 2). Each test uses
 * StartWithData to build fresh settings and a partition, import reference data and start a server,
 * then stops that server in a finally block. Requests block on .Result, and GetJson fails the test
 * on any non-200 reply. Read tests compare the numeric ids in responses with ids looked up by
 * ext_id through IdOf. Write tests post OrderJson and VisitJson after WithIds fills in real ids,
 * then read the stored rows back, where the references are ext_id strings again.
 */
using System.Net;
using System.Text.Json;
using Dapper;
using Dapper.Contrib.Extensions;
using Xunit;

namespace GarroVia.Tests
{
    public class ApiTests
    {
        /// <summary>
        /// The table name is concatenated into the SQL, so callers pass only fixed table names.
        /// Single throws unless exactly one row has that ext_id, so every ext_id used in these
        /// tests must be unique in its table.
        /// </summary>
        private static long IdOf(AppSettings settings, string table, string extId)
        {
            return TestEnv.Query<long>(settings, "select id from " + table + " where ext_id = @extId", new { extId }).Single();
        }

        private static JsonElement GetJson(HttpClient client, string url)
        {
            HttpResponseMessage response = client.GetAsync(url).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            // The response body goes into the failure message, so a failing test shows the
            // server's own error text.
            Assert.True(response.StatusCode == HttpStatusCode.OK, url + ": " + body);
            return JsonDocument.Parse(body).RootElement;
        }

        /// <summary>
        /// Writes min_vers, arch_depth and app_currency to the partition row before the import runs
        /// and the server starts, so /api/settings later returns 30 and EUR. An empty minVers is
        /// the default; the version test passes "2.0" and expects lower or missing versions to be
        /// refused.
        /// </summary>
        internal static (AppSettings, Partitions, HttpServer) StartWithData(int dbType, string minVers = "")
        {
            AppSettings settings = TestEnv.NewSettings(dbType);
            Partitions partition = TestEnv.NewPartition(settings);
            partition.min_vers = minVers;
            partition.arch_depth = 30;
            partition.app_currency = "EUR";
            partition.PrepareSave();
            using (var db = ConnectionUtils.GetConnection(settings))
            {
                db.Open();
                db.Update(partition);
            }
            // Reference data is imported only after the partition row is updated, because the
            // import runs against the saved partition.
            TestEnv.ImportReferenceData(settings, partition);
            return (settings, partition, TestEnv.StartServer(settings));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Api_RefusesUnknownPrefix_BadCredentials_AndAnOldAppVersion(int dbType)
        {
            var (settings, _, server) = StartWithData(dbType, "2.0");
            try
            {
                using HttpClient client = TestEnv.ApiClient(settings);
                // An unknown partition prefix gives 404 even with valid credentials.
                Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("/nowhere/api/revision").Result.StatusCode);
                using var anonymous = new HttpClient { BaseAddress = client.BaseAddress };
                // The same route with no credentials at all gives 401.
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.GetAsync("/p1/api/revision").Result.StatusCode);
                using HttpClient wrong = TestEnv.ApiClient(settings, "ivan", "guess");
                wrong.DefaultRequestHeaders.Add("X-App-Version", "2.1");
                // Wrong credentials give 401 even with an acceptable version header.
                Assert.Equal(HttpStatusCode.Unauthorized, wrong.GetAsync("/p1/api/revision").Result.StatusCode);

                // Valid credentials with no X-App-Version header give 403 once the minimum is
                // "2.0".
                Assert.Equal(HttpStatusCode.Forbidden, client.GetAsync("/p1/api/revision").Result.StatusCode);
                // 1.9.5 is below 2.0, so the request is still refused.
                client.DefaultRequestHeaders.Add("X-App-Version", "1.9.5");
                Assert.Equal(HttpStatusCode.Forbidden, client.GetAsync("/p1/api/revision").Result.StatusCode);
                using HttpClient current = TestEnv.ApiClient(settings);
                current.DefaultRequestHeaders.Add("X-App-Version", "2.0.1");
                // 2.0.1 is above the 2.0 minimum, and the upper-case "P1" prefix is accepted, so
                // prefix matching ignores case.
                Assert.Equal(HttpStatusCode.OK, current.GetAsync("/P1/api/revision").Result.StatusCode);
            }
            finally
            {
                // The server is stopped even when an assertion fails, so no listener is left
                // running into the next test.
                server.RequestStop();
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Api_ServesEachListByRevision_WithIdsResolvedFromExtIds(int dbType)
        {
            var (settings, partition, server) = StartWithData(dbType);
            try
            {
                using HttpClient client = TestEnv.ApiClient(settings);
                // The reference import leaves the partition at revision 12. The later ?revision=12
                // query relies on this value.
                Assert.Equal(12, GetJson(client, "/p1/api/revision").GetProperty("revision").GetInt64());
                JsonElement options = GetJson(client, "/p1/api/settings");
                Assert.Equal(30, options.GetProperty("arch_depth").GetInt32());
                Assert.Equal("EUR", options.GetProperty("app_currency").GetString());

                JsonElement clients = GetJson(client, "/p1/api/clients");
                Assert.Equal(2, clients.GetArrayLength());
                // The client's reference fields hold numeric ids that the server resolved from the
                // ext_ids in the import files.
                Assert.Equal(IdOf(settings, "client_category", "CC1"), clients[0].GetProperty("category_id").GetInt64());
                Assert.Equal(IdOf(settings, "price_type", "PR1"), clients[0].GetProperty("price_id").GetInt64());
                Assert.Equal(IdOf(settings, "payment_type", "PT1"), clients[0].GetProperty("payment_id").GetInt64());
                // The second client's category_id is JSON null, not omitted and not zero.
                Assert.Equal(JsonValueKind.Null, clients[1].GetProperty("category_id").ValueKind);
                // List items do not carry the internal revision column.
                Assert.False(clients[0].TryGetProperty("revision", out _));

                Assert.Equal("Shops", GetJson(client, "/p1/api/client-categories")[0].GetProperty("name").GetString());
                Assert.Equal("PT1", GetJson(client, "/p1/api/payment-types")[0].GetProperty("ext_id").GetString());
                Assert.Equal("Retail", GetJson(client, "/p1/api/price-types")[0].GetProperty("name").GetString());
                Assert.Equal(40.5m, GetJson(client, "/p1/api/stocks")[0].GetProperty("stock_qty").GetDecimal());

                JsonElement product = GetJson(client, "/p1/api/products")[0];
                // base_unit_id is compared to a literal number, not resolved through IdOf, and
                // main_unit_id may be null.
                Assert.Equal(796, product.GetProperty("base_unit_id").GetInt64());
                Assert.Equal(JsonValueKind.Null, product.GetProperty("main_unit_id").ValueKind);
                Assert.Equal(IdOf(settings, "product_category", "PC2"), product.GetProperty("category_id").GetInt64());

                long productId = IdOf(settings, "product", "P1");
                JsonElement unit = GetJson(client, "/p1/api/product-units")[0];
                Assert.Equal(778, unit.GetProperty("unit_id").GetInt64());
                Assert.Equal(productId, unit.GetProperty("product_id").GetInt64());
                JsonElement price = GetJson(client, "/p1/api/product-prices")[0];
                Assert.Equal(productId, price.GetProperty("product_id").GetInt64());
                Assert.Equal(IdOf(settings, "price_type", "PR1"), price.GetProperty("price_id").GetInt64());

                JsonElement categories = GetJson(client, "/p1/api/product-categories");
                // Categories come back with the root first: it has no parent, and the second
                // category points to PC1's id.
                Assert.Equal(JsonValueKind.Null, categories[0].GetProperty("parent_id").ValueKind);
                Assert.Equal(IdOf(settings, "product_category", "PC1"), categories[1].GetProperty("parent_id").GetInt64());

                long clientId = IdOf(settings, "client", "C1");
                Assert.Equal(clientId, GetJson(client, "/p1/api/debts")[0].GetProperty("client_id").GetInt64());
                // Routes are filtered per signed-in agent. The default client sees one route, for
                // C1, and petr's route points to C2.
                JsonElement routes = GetJson(client, "/p1/api/routes");
                Assert.Equal(1, routes.GetArrayLength());
                Assert.Equal(clientId, routes[0].GetProperty("client_id").GetInt64());
                using HttpClient petr = TestEnv.ApiClient(settings, "petr", "pw2");
                Assert.Equal(IdOf(settings, "client", "C2"), GetJson(petr, "/p1/api/routes")[0].GetProperty("client_id").GetInt64());

                // Asking for rows newer than revision 12 returns nothing right after the import.
                Assert.Equal(0, GetJson(client, "/p1/api/clients?revision=12").GetArrayLength());
                // Re-imports the client file with one client's name changed, so only that row
                // should get a newer revision.
                TestEnv.WriteImportFile(settings, partition, "client", TestEnv.ReferenceFiles["client"].Replace("Client two", "Client 2"));
                new ImportService(settings, partition).StartImportPart();
                JsonElement newer = GetJson(client, "/p1/api/clients?revision=12");
                // Only the changed client is returned for revision 12, and it carries the new
                // name.
                Assert.Equal(1, newer.GetArrayLength());
                Assert.Equal("Client 2", newer[0].GetProperty("name").GetString());
            }
            finally
            {
                server.RequestStop();
            }
        }

        /// <summary>
        /// A verbatim, non-interpolated string, so {client}, {price}, {payment} and {product} stay
        /// literal until WithIds replaces them. The item is one box of 12 (unit 778, coefficient
        /// 12, qty 12, qty_display 1, 12 × 1.5 = 18), and the return is two single pieces (unit
        /// 796).
        /// </summary>
        public const string OrderJson = @"{""doc_number"":""O-1"",""doc_date"":""2026-12-18T10:30:00"",""doc_delivery"":""2026-12-19T00:00:00"",
            ""client_id"":{client},""price_id"":{price},""payment_id"":{payment},""comment"":""fast"",""doc_sum"":18.0,""visit"":""V-1"",
            ""main_warehouse"":true,""call_phone"":false,""return_status"":true,
            ""items"":[{""product_id"":{product},""qty"":12,""qty_display"":1,""price"":1.5,""row_sum"":18,""unit_id"":778,""unit_name"":""Box"",""coefficient"":12,""base_unit_name"":""pc"",""discount"":5,""is_markup"":true}],
            ""returns"":[{""product_id"":{product},""qty"":2,""qty_display"":2,""price"":1.5,""row_sum"":3,""unit_id"":796,""unit_name"":""pc"",""coefficient"":1,""base_unit_name"":""pc""}]}";

        /// <summary>
        /// Its doc_number V-1 is the value OrderJson's visit field refers to, which ties the order
        /// to this visit on export.
        /// </summary>
        public const string VisitJson = @"{""doc_number"":""V-1"",""doc_date"":""2026-12-18T10:00:00"",""client_id"":{client},""comment"":""ok"",
            ""gps_lat"":""55.75"",""gps_lon"":""37.61"",""gps_sat"":7,""gps_time"":""2026-12-18T09:59:00"",
            ""products"":[{""product_id"":{product},""qty"":3,""qty_display"":3,""unit_id"":796,""unit_name"":""pc"",""coefficient"":1,""base_unit_name"":""pc""}],
            ""payments"":[{""doc_number"":""PAY-1"",""doc_date"":""2026-12-18T10:05:00"",""doc_sum"":40}]}";

        /// <summary>
        /// string.Replace swaps every occurrence, so {product} is filled in both the items and the
        /// returns arrays.
        /// </summary>
        internal static string WithIds(AppSettings settings, string json)
        {
            return json.Replace("{client}", IdOf(settings, "client", "C1").ToString())
                .Replace("{price}", IdOf(settings, "price_type", "PR1").ToString())
                .Replace("{payment}", IdOf(settings, "payment_type", "PT1").ToString())
                .Replace("{product}", IdOf(settings, "product", "P1").ToString());
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Api_StoresOrdersAndVisitsWithExtIds_AndRefusesBadBodies(int dbType)
        {
            var (settings, partition, server) = StartWithData(dbType);
            try
            {
                using HttpClient client = TestEnv.ApiClient(settings);
                HttpResponseMessage saved = TestEnv.PostJson(client, "/p1/api/orders", WithIds(settings, OrderJson));
                Assert.Equal("{\"ok\":true}", saved.Content.ReadAsStringAsync().Result);
                Assert.Equal(HttpStatusCode.OK, TestEnv.PostJson(client, "/p1/api/visits", WithIds(settings, VisitJson)).StatusCode);
                // A whitespace-only doc_number is rejected with 400.
                Assert.Equal(HttpStatusCode.BadRequest, TestEnv.PostJson(client, "/p1/api/orders", "{\"doc_number\":\" \"}").StatusCode);
                // A visit body without a doc_number is rejected with 400.
                Assert.Equal(HttpStatusCode.BadRequest, TestEnv.PostJson(client, "/p1/api/visits", "{\"comment\":\"x\"}").StatusCode);
                // A body that is not JSON gives 400 rather than a server error.
                Assert.Equal(HttpStatusCode.BadRequest, TestEnv.PostJson(client, "/p1/api/orders", "not json").StatusCode);

                using var db = ConnectionUtils.GetConnection(settings);
                db.Open();
                // QuerySingle throws unless exactly one row exists, so these reads also prove the
                // three refused bodies stored nothing.
                doc_order_d order = db.QuerySingle<doc_order_d>("select * from doc_order");
                // Numeric ids in the request are stored as ext_id strings. The agent A1 is stored
                // although the body names no agent.
                Assert.Equal(("C1", "PR1", "PT1", "A1"), (order.client_id, order.price_id, order.payment_id, order.agent_id));
                Assert.Equal(new DateTime(2026, 12, 18, 10, 30, 0), order.doc_date);
                // A new order is stored with doc_export false and the partition id in part.
                Assert.Equal((false, true, partition.id, "V-1"), (order.doc_export.Value, order.return_status.Value, order.part.Value, order.visit));
                doc_order_items_d item = db.QuerySingle<doc_order_items_d>("select * from doc_order_items");
                // unit_id is stored as the text "778", and the discount and row_sum values from
                // the request are kept as sent.
                Assert.Equal((order.id, "P1", "778", 5, 18m), (item.doc_id.Value, item.product_id, item.unit_id, item.discount.Value, item.row_sum.Value));
                doc_order_return returned = db.QuerySingle<doc_order_return>("select * from doc_order_return");
                Assert.Equal((order.id, "P1", "796", 2m), (returned.doc_id.Value, returned.product_id, returned.unit_id, returned.qty.Value));

                doc_visit_d visit = db.QuerySingle<doc_visit_d>("select * from doc_visit");
                // The visit keeps its satellite count and its GPS time without a time-zone shift.
                Assert.Equal(("C1", "A1", 7, new DateTime(2026, 12, 18, 9, 59, 0)), (visit.client_id, visit.agent_id, visit.gps_sat.Value, visit.gps_time.Value));
                doc_visit_prod_d product = db.QuerySingle<doc_visit_prod_d>("select * from doc_visit_prod");
                Assert.Equal((visit.id, "P1", 3m), (product.doc_id.Value, product.product_id, product.qty.Value));
                doc_visit_payments_d payment = db.QuerySingle<doc_visit_payments_d>("select * from doc_visit_payments");
                Assert.Equal((visit.id, "PAY-1", 40m), (payment.doc_id.Value, payment.doc_number, payment.doc_sum.Value));
            }
            finally
            {
                server.RequestStop();
            }
        }
    }
}
