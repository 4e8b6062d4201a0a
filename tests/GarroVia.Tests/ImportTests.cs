/*
 * Tests ImportService on both database types: revision stamping per file, skipping files whose
 * content is already known, in-place updates of changed rows, rollback and retry of a broken file,
 * and a partition with no exchange folder. Query expects exactly one row, so a lookup that returns
 * none or several fails the test. Rows orders by id, so list positions follow insertion order.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Xunit;

namespace GarroVia.Tests
{
    public class ImportTests
    {
        private static T Query<T>(AppSettings settings, string sql, object param = null)
        {
            return TestEnv.Query<T>(settings, sql, param).Single();
        }

        /// <summary>
        /// The table name is concatenated into the SQL, so it must be one of the fixed names the
        /// tests pass.
        /// </summary>
        private static List<T> Rows<T>(AppSettings settings, string table)
        {
            return TestEnv.Query<T>(settings, "select * from " + table + " order by id");
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Import_StampsOneRevisionPerFile_SkipsKnownFiles_AndUpdatesChangedRowsInPlace(int dbType)
        {
            AppSettings settings = TestEnv.NewSettings(dbType);
            Partitions partition = TestEnv.NewPartition(settings);
            TestEnv.ImportReferenceData(settings, partition);

            Assert.Equal(2, Rows<agent_d>(settings, "agent").Count);
            List<client_d> clients = Rows<client_d>(settings, "client");
            // C2 names a category that no file defines, yet its row is still imported.
            Assert.Equal(new[] { "C1", "C2" }, clients.Select(c => c.ext_id));
            Assert.All(clients, c => Assert.Equal(partition.id, c.part));
            // The reference column keeps the external id from the file, not a database id.
            Assert.Equal("CC1", clients[0].category_id);
            // Rows that come from one file share that file's revision.
            Assert.Equal(clients[0].revision, clients[1].revision);
            Assert.Equal(1.5m, Rows<product_price_d>(settings, "product_price")[0].price);
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), Rows<debt_d>(settings, "debt")[0].doc_date);
            // Twelve files carry a revision (agent has none), each its own.
            long revision = Query<long>(settings, "select counter_value from app_counters where part = @part and counter_type = 1", new { part = partition.id });
            // Twelve of the thirteen files take a revision and each takes its own increment, so
            // the partition counter ends at 12.
            Assert.Equal(12, revision);
            Assert.Equal(revision, Rows<route_d>(settings, "route").Max(r => r.revision));
            Assert.Equal(13, Query<int>(settings, "select count(*) from imp_file_hash"));
            Assert.False(string.IsNullOrEmpty(Query<string>(settings, "select last_update_string from partitions")));

            // An update returns no rows, so a trailing select gives Single a value to read.
            // Blanking last_update_string shows whether the next pass writes it.
            Query<int>(settings, "update partitions set last_update_string = ''; select 0");
            new ImportService(settings, partition).StartImportPart();
            // All files are unchanged, so their hashes match and nothing is imported. The string
            // stays blank and the counter stays at 12. The ?? treats null as blank.
            Assert.Equal(string.Empty, Query<string>(settings, "select last_update_string from partitions") ?? string.Empty);
            Assert.Equal(12, Query<long>(settings, "select counter_value from app_counters"));

            // Only these two files change. The other eleven keep their hashes and are skipped.
            TestEnv.WriteImportFile(settings, partition, "client", TestEnv.ReferenceFiles["client"].Replace("Client one", "Client one Ltd"));
            TestEnv.WriteImportFile(settings, partition, "payment_type", "<row><name>Cash</name><ext_id>PT1</ext_id><deleted>1</deleted></row>");
            new ImportService(settings, partition).StartImportPart();

            List<client_d> changed = Rows<client_d>(settings, "client");
            Assert.Equal(2, changed.Count);
            Assert.Equal(clients[0].id, changed[0].id);
            Assert.Equal("Client one Ltd", changed[0].name);
            // The counter goes on from 12: payment_type takes 13 and client takes 14. The
            // unchanged C2 row keeps its old revision, so only rows whose content changed are
            // restamped.
            Assert.Equal(14, changed[0].revision);
            Assert.Equal(clients[1].revision, changed[1].revision);
            payment_type_d payment = Rows<payment_type_d>(settings, "payment_type").Single();
            // Deletion comes in as a flag on the row rather than removing it.
            Assert.True(payment.deleted);
            Assert.Equal(13, payment.revision);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Import_BrokenFile_IsRolledBackAndLogged_OthersGoOn_AndItIsTriedAgainOnceMended(int dbType)
        {
            AppSettings settings = TestEnv.NewSettings(dbType);
            Partitions partition = TestEnv.NewPartition(settings);
            string goodRow = "<row><name>Tea</name><sort>2</sort><ext_id>P2</ext_id></row>";
            // The second row has a non-numeric sort, and the whole product file is rolled back,
            // including the valid Tea row.
            TestEnv.WriteImportFile(settings, partition, "product", goodRow + "<row><name>Bad</name><sort>many</sort><ext_id>P3</ext_id></row>");
            // The row is never closed, so this file is not well-formed XML.
            TestEnv.WriteImportFile(settings, partition, "price_type", "<row><name>Retail</name><ext_id>PR1</ext_id>");
            TestEnv.WriteImportFile(settings, partition, "stock", TestEnv.ReferenceFiles["stock"]);
            new ImportService(settings, partition).StartImportPart();

            Assert.Empty(Rows<product_d>(settings, "product"));
            Assert.Empty(Rows<price_type_d>(settings, "price_type"));
            Assert.Single(Rows<stock_d>(settings, "stock"));
            // Only stock's hash is stored. The failed files get none, so the next pass tries them
            // again.
            Assert.Equal(1, Query<int>(settings, "select count(*) from imp_file_hash"));
            // Every .log file under the logs folder beside the binaries is joined before
            // searching.
            string log = string.Join("", Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "logs"), "*.log").Select(File.ReadAllText));
            Assert.Contains("Error importing file product.xml, partition '" + partition.name + "'", log);

            // The mended content differs from the broken file, so it is imported as a new file.
            TestEnv.WriteImportFile(settings, partition, "product", goodRow);
            new ImportService(settings, partition).StartImportPart();
            Assert.Equal("Tea", Rows<product_d>(settings, "product").Single().name);
            Assert.Equal(2, Rows<product_d>(settings, "product").Single().sort);
        }

        [Fact]
        public void Import_PartitionWithoutExchangeFolder_DoesNothing()
        {
            AppSettings settings = TestEnv.NewSettings(1);
            Partitions partition = TestEnv.NewPartition(settings);
            TestEnv.WriteImportFile(settings, partition, "agent", TestEnv.ReferenceFiles["agent"]);
            // The folder name is cleared only on the in-memory object, after the file was written.
            // The import then skips the partition and leaves its file unread.
            partition.exchange_folder_name = string.Empty;
            new ImportService(settings, partition).StartImportPart();
            Assert.Empty(Rows<agent_d>(settings, "agent"));
        }
    }
}
