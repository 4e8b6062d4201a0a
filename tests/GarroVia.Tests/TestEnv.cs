/*
 * Shared fixtures for the tests. It builds settings with a new uniquely named database and a
 * temporary exchange root, and inserts partitions with their local folders. It writes the
 * reference import files and runs one import pass, and runs ad hoc queries on a fresh connection.
 * It also starts the in-process HTTP server and polls its port, finds a free port, and makes
 * Basic-auth API clients.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Dapper;
using Dapper.Contrib.Extensions;
using Xunit;

// The tests share settings.xml beside the test binaries and the handlers' static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarroVia.Tests
{
    internal static class TestEnv
    {
        public const string AdminPassword = "test-admin-password";

        /// <summary>
        /// Settings for a fresh database of the type (1 PostgreSQL, 2 MariaDB) made by
        /// DbInitializerUtils, a new local exchange root and plain HTTP on a free port, saved as
        /// settings.xml beside the test binaries.
        /// </summary>
        public static AppSettings NewSettings(int dbType)
        {
            // Rooting the settings at the base directory puts settings.xml beside the test
            // binaries, where the running code reads it.
            var settings = new AppSettings(AppContext.BaseDirectory);
            settings.dbType = dbType;
            settings.serverSQL = "127.0.0.1";
            settings.portSQL = dbType == 1 ? 5432 : 3306;
            settings.userSQL = "galrevio";
            settings.passwordSQL = "galrevio";
            // Ten hex characters of a new GUID give each call its own database, so tests and runs
            // never share tables.
            settings.baseSQL = "gv_test_" + Guid.NewGuid().ToString("N").Substring(0, 10);
            settings.exchangeMode = 0;
            // A new temporary directory per call keeps each test's import and export files apart.
            settings.localExchangeRoot = Directory.CreateTempSubdirectory("gv_exchange_").FullName;
            settings.useHttps = false;
            settings.portHttp = FreePort();
            settings.adminLogin = "admin";
            // The settings store only the hash, while AdminPassword stays plain for the sign-in
            // helpers.
            settings.adminPassword = Utils.GetHash(AdminPassword);
            settings.DefaultLanguage = "en";
            settings.IntImport = 300;
            settings.IntExport = 300;
            var result = DbInitializerUtils.CreateNewDatabase(settings);
            // The failure message carries the initializer's summary and details.
            Assert.True(result.Success, result.Summary + " " + result.Details);
            settings.SaveSettings();
            return settings;
        }

        public static Partitions NewPartition(AppSettings settings, string prefix = "p1", string folder = "Co1")
        {
            var partition = new Partitions { name = "Partition " + prefix, prefix_url = prefix, active = true, exchange_folder_name = folder };
            partition.PrepareSave();
            using (var db = ConnectionUtils.GetConnection(settings))
            {
                db.Open();
                // Insert returns the generated key. It is written back because later queries and
                // folder paths use the partition id.
                partition.id = db.Insert(partition);
            }
            // Only local mode gets folders here. In FTP mode the admin page creates them on the
            // server.
            if (settings.exchangeMode == 0)
            {
                Directory.CreateDirectory(Utils.GetPartitionImportPath(settings, partition));
                Directory.CreateDirectory(Utils.GetPartitionExportPath(settings, partition));
            }
            return partition;
        }

        /// <summary>
        /// A small set of reference files, one per table, as the back office writes them.
        /// </summary>
        public static readonly Dictionary<string, string> ReferenceFiles = new Dictionary<string, string>
        {
            ["agent"] = "<row><user_login>ivan</user_login><user_pass>secret</user_pass><ext_id>A1</ext_id></row>" +
                        "<row><user_login>petr</user_login><user_pass>pw2</user_pass><ext_id>A2</ext_id></row>",
            ["client_category"] = "<row><name>Shops</name><ext_id>CC1</ext_id></row>",
            ["payment_type"] = "<row><name>Cash</name><ext_id>PT1</ext_id></row>",
            ["price_type"] = "<row><name>Retail</name><ext_id>PR1</ext_id></row>",
            ["client"] = "<row><name>Client one</name><category_id>CC1</category_id><price_id>PR1</price_id><payment_id>PT1</payment_id><ext_id>C1</ext_id></row>" +
                         "<row><name>Client two</name><category_id>nowhere</category_id><ext_id>C2</ext_id></row>",
            ["client_agent"] = "<row><client_id>C1</client_id><agent_id>A1</agent_id><ext_id>CA1</ext_id></row>",
            ["product_category"] = "<row><name>Drinks</name><ext_id>PC1</ext_id></row><row><name>Juice</name><parent_id>PC1</parent_id><ext_id>PC2</ext_id></row>",
            ["product"] = "<row><name>Apple juice</name><base_unit_id>796</base_unit_id><category_id>PC2</category_id><main_unit_id>BOX</main_unit_id><sort>1</sort><sku>AJ-1</sku><ext_id>P1</ext_id></row>",
            ["product_unit"] = "<row><name>Box</name><unit_id>778</unit_id><product_id>P1</product_id><coefficient>12.0000</coefficient><ext_id>U1</ext_id></row>",
            ["product_price"] = "<row><price_id>PR1</price_id><product_id>P1</product_id><price>1.5000</price><ext_id>PP1</ext_id></row>",
            ["stock"] = "<row><stock_qty>40.5000</stock_qty><ext_id>P1</ext_id></row>",
            ["debt"] = "<row><client_id>C1</client_id><doc_number>D-1</doc_number><doc_date>2026-12-01T10:00:00</doc_date><doc_sum>100.0000</doc_sum><debt_sum>60.0000</debt_sum><paid_sum>40.0000</paid_sum><ext_id>DB1</ext_id></row>",
            ["route"] = "<row><client_id>C1</client_id><agent_id>A1</agent_id><visit_date>2026-12-19T00:00:00</visit_date><sort>1</sort><ext_id>R1</ext_id></row>" +
                        "<row><client_id>C2</client_id><agent_id>A2</agent_id><visit_date>2026-12-19T00:00:00</visit_date><sort>2</sort><ext_id>R2</ext_id></row>",
        };

        public static void WriteImportFile(AppSettings settings, Partitions partition, string table, string rows)
        {
            // Each file is wrapped in an XML declaration and a data root, and any earlier file for
            // the same table is overwritten.
            File.WriteAllText(Path.Combine(Utils.GetPartitionImportPath(settings, partition), table + ".xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><data>" + rows + "</data>");
        }

        /// <summary>
        /// Writes every reference file and imports them the way AppMain's pass does.
        /// </summary>
        public static void ImportReferenceData(AppSettings settings, Partitions partition)
        {
            // All thirteen files are written before one pass, so they are imported together.
            foreach (var file in ReferenceFiles)
            {
                WriteImportFile(settings, partition, file.Key, file.Value);
            }
            new ImportService(settings, partition).StartImportPart();
        }

        /// <summary>
        /// ToList materializes the rows before the connection is disposed at the end of the method.
        /// </summary>
        public static List<T> Query<T>(AppSettings settings, string sql, object param = null)
        {
            using var db = ConnectionUtils.GetConnection(settings);
            db.Open();
            return db.Query<T>(sql, param).ToList();
        }

        public static HttpServer StartServer(AppSettings settings)
        {
            var server = new HttpServer(settings);
            // StartListener blocks, so it runs on a background thread that does not keep the test
            // process alive.
            new Thread(server.StartListener) { IsBackground = true }.Start();
            // The server is returned only once it accepts connections, so requests right after the
            // call do not get refused.
            WaitForPort(settings.portHttp, true);
            return server;
        }

        public static void WaitForPort(int port, bool open)
        {
            // 300 tries 100 ms apart give about thirty seconds before failing.
            for (int i = 0; i < 300; i++)
            {
                bool listening;
                try
                {
                    using var client = new TcpClient();
                    client.Connect(IPAddress.Loopback, port);
                    listening = true;
                }
                catch (SocketException)
                {
                    listening = false;
                }
                // With open true this returns on the first successful connect, and with false on
                // the first refused one.
                if (listening == open)
                {
                    return;
                }
                Thread.Sleep(100);
            }
            Assert.Fail("Port " + port + (open ? " did not open" : " did not close"));
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick a free port. Stopping the listener releases it for the
            // server, though another process could take it in between.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static HttpClient ApiClient(AppSettings settings, string user = "ivan", string password = "secret")
        {
            var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + settings.portHttp) };
            // The Basic header is the Base64 of the UTF-8 bytes of user, colon, password.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            return client;
        }

        public static HttpResponseMessage PostJson(HttpClient client, string url, string json)
        {
            // .Result blocks until the response arrives, keeping the tests synchronous.
            return client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }
    }
}
