/*
 * Checks ExportService against a running API. PostDocuments sends a visit and orders through /api,
 * then StartExport writes numbered XML files into the partition's export folder. Each visit is
 * written with its inventory, payments and every order that names it. Exported rows get doc_export
 * set, and Unexported lists what is still unsent. A later order makes the visit go out again with
 * all its orders. A pass with nothing new writes no file. A pass without the export folder marks
 * nothing, so the next pass sends the same documents.
 */
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace GarroVia.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Renames the visit, and each order's number and visit reference, in the shared JSON.
        /// Orders can refer to a visit posted earlier when withVisit is false.
        /// </summary>
        internal static void PostDocuments(AppSettings settings, string visitNumber, bool withVisit, params string[] orderNumbers)
        {
            using HttpClient client = TestEnv.ApiClient(settings);
            if (withVisit)
            {
                string visit = ApiTests.WithIds(settings, ApiTests.VisitJson).Replace("V-1", visitNumber);
                Assert.Equal(HttpStatusCode.OK, TestEnv.PostJson(client, "/p1/api/visits", visit).StatusCode);
            }
            foreach (string number in orderNumbers)
            {
                // "V-1" appears in OrderJson only as the visit reference, and "O-1" only as the
                // doc_number, so each Replace changes one field.
                string order = ApiTests.WithIds(settings, ApiTests.OrderJson).Replace("O-1", number).Replace("V-1", visitNumber);
                Assert.Equal(HttpStatusCode.OK, TestEnv.PostJson(client, "/p1/api/orders", order).StatusCode);
            }
        }

        private static List<string> Unexported(AppSettings settings, string table)
        {
            // Lists doc_numbers still flagged doc_export = false, in insert order.
            return TestEnv.Query<string>(settings, "select doc_number from " + table + " where doc_export = @no order by id", new { no = false });
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Export_WritesVisitsWithTheirOrders_MarksThem_AndResendsAVisitWithALaterOrder(int dbType)
        {
            var (settings, partition, server) = ApiTests.StartWithData(dbType);
            try
            {
                string exportPath = Utils.GetPartitionExportPath(settings, partition);
                PostDocuments(settings, "V-1", true, "O-1");
                new ExportService(settings).StartExport();

                // The first export pass writes export1.xml with the visit as a child of the root.
                XElement visit = XDocument.Load(Path.Combine(exportPath, "export1.xml")).Root.Element("visit");
                Assert.Equal("V-1", visit.Element("header").Element("doc_number").Value);
                Assert.Equal("C1", visit.Element("header").Element("client_id").Value);
                Assert.Equal("A1", visit.Element("header").Element("agent_id").Value);
                // gps_time is written as an ISO date-time without a zone.
                Assert.Equal("2026-12-18T09:59:00", visit.Element("header").Element("gps_time").Value);
                Assert.Equal("P1", visit.Element("inventory").Element("row").Element("product_id").Value);
                Assert.Equal("PAY-1", visit.Element("payments").Element("row").Element("doc_number").Value);
                XElement order = visit.Element("orders").Element("order");
                Assert.Equal(("O-1", "PR1", "PT1"), (order.Element("header").Element("doc_number").Value,
                    order.Element("header").Element("price_id").Value, order.Element("header").Element("payment_id").Value));
                Assert.Equal(("P1", "778", "5"), (order.Element("items").Element("row").Element("product_id").Value,
                    order.Element("items").Element("row").Element("unit_id").Value, order.Element("items").Element("row").Element("discount").Value));
                Assert.Equal("796", order.Element("returns").Element("row").Element("unit_id").Value);
                // A successful pass sets doc_export on both the visit and its order.
                Assert.Empty(Unexported(settings, "doc_visit"));
                Assert.Empty(Unexported(settings, "doc_order"));

                // Posts only O-2, referring to the already exported visit V-1.
                PostDocuments(settings, "V-1", false, "O-2");
                new ExportService(settings).StartExport();
                XElement resent = XDocument.Load(Path.Combine(exportPath, "export2.xml")).Root.Element("visit");
                Assert.Equal("V-1", resent.Element("header").Element("doc_number").Value);
                // The resent visit carries both orders, the old O-1 and the new O-2, in that
                // order.
                Assert.Equal(new[] { "O-1", "O-2" }, resent.Element("orders").Elements("order").Select(o => o.Element("header").Element("doc_number").Value));
                Assert.Empty(Unexported(settings, "doc_order"));

                new ExportService(settings).StartExport();
                // A third pass with nothing unexported writes no file, so the folder still holds
                // two.
                Assert.Equal(2, Directory.GetFiles(exportPath).Length);
            }
            finally
            {
                server.RequestStop();
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Export_WithoutTheExportFolder_MarksNothing_AndTheNextPassSendsIt(int dbType)
        {
            var (settings, partition, server) = ApiTests.StartWithData(dbType);
            try
            {
                string exportPath = Utils.GetPartitionExportPath(settings, partition);
                // Removing the export folder makes the next pass fail to write.
                Directory.Delete(exportPath);
                PostDocuments(settings, "V-7", true, "O-7");
                new ExportService(settings).StartExport();
                // The failed pass leaves both documents unexported.
                Assert.Equal(new[] { "V-7" }, Unexported(settings, "doc_visit"));
                Assert.Equal(new[] { "O-7" }, Unexported(settings, "doc_order"));

                Directory.CreateDirectory(exportPath);
                // Once the folder exists again, a single pass writes one file containing the
                // pending order and marks both documents.
                new ExportService(settings).StartExport();
                string file = Directory.GetFiles(exportPath).Single();
                Assert.Contains("<doc_number>O-7</doc_number>", File.ReadAllText(file));
                Assert.Empty(Unexported(settings, "doc_visit"));
                Assert.Empty(Unexported(settings, "doc_order"));
            }
            finally
            {
                server.RequestStop();
            }
        }
    }
}
