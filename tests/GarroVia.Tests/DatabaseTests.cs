/*
 * Checks the database layer for both database types. A new database must contain every listed
 * table, empty, and creating it again or with a blank name must fail with a fixed summary.
 * GetNextCounterValue must count separately per partition and counter type. AppSettings must keep
 * the SQL and FTP passwords out of settings.xml in plain text and read them back correctly.
 */
using Dapper;
using Xunit;

namespace GarroVia.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Every table a freshly created database must contain.
        /// </summary>
        private static readonly string[] Tables =
        {
            "partitions", "app_counters", "agent", "client", "client_category", "client_agent", "debt", "payment_type",
            "price_type", "product", "product_category", "product_price", "product_unit", "route", "stock", "doc_visit",
            "doc_visit_prod", "doc_visit_payments", "doc_order", "doc_order_items", "doc_order_return", "imp_file_hash"
        };

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void CreateNewDatabase_MakesTheTables_AndRefusesAnExistingOrBlankName(int dbType)
        {
            AppSettings settings = TestEnv.NewSettings(dbType);
            using (var db = ConnectionUtils.GetConnection(settings))
            {
                db.Open();
                foreach (string table in Tables)
                {
                    // count(*) fails on a missing table, so this loop checks that each table
                    // exists as well as that it is empty.
                    Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from " + table));
                }
            }

            // Creating the database again with the same settings is refused, not overwritten.
            var again = DbInitializerUtils.CreateNewDatabase(settings);
            Assert.False(again.Success);
            Assert.Equal("Database already exists", again.Summary);

            // A name of only whitespace counts as not specified.
            settings.baseSQL = " ";
            var blank = DbInitializerUtils.CreateNewDatabase(settings);
            Assert.False(blank.Success);
            Assert.Equal("Database name is not specified", blank.Summary);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void GetNextCounterValue_CountsPerPartAndType(int dbType)
        {
            AppSettings settings = TestEnv.NewSettings(dbType);
            using var db = ConnectionUtils.GetConnection(settings);
            db.Open();
            // Counters start at 1 and grow per pair: partition 7 import gives 1 then 2, partition
            // 7 export starts again at 1, and partition 8 import starts at 1.
            Assert.Equal(1, Utils.GetNextCounterValue(settings, db, 7, Utils.CounterTypeImport));
            Assert.Equal(2, Utils.GetNextCounterValue(settings, db, 7, Utils.CounterTypeImport));
            Assert.Equal(1, Utils.GetNextCounterValue(settings, db, 7, Utils.CounterTypeExport));
            Assert.Equal(1, Utils.GetNextCounterValue(settings, db, 8, Utils.CounterTypeImport));
        }

        [Fact]
        public void AppSettings_SavesSecretsEncrypted_AndLoadsThemBack()
        {
            // Uses a fresh temporary folder so no existing settings file is read or overwritten.
            string dir = Directory.CreateTempSubdirectory("gv_settings_").FullName;
            var settings = new AppSettings(dir);
            settings.passwordSQL = "db-pass-42";
            settings.passFtp = "ftp-pass-42";
            settings.portHttp = 9443;
            settings.SaveSettings();

            string text = File.ReadAllText(Path.Combine(dir, "settings.xml"));
            // Neither password appears in plain text in the saved file.
            Assert.DoesNotContain("db-pass-42", text);
            Assert.DoesNotContain("ftp-pass-42", text);

            // A second instance over the same folder reads the file back and restores the
            // passwords and the port.
            var loaded = new AppSettings(dir);
            Assert.Equal("db-pass-42", loaded.passwordSQL);
            Assert.Equal("ftp-pass-42", loaded.passFtp);
            Assert.Equal(9443, loaded.portHttp);
        }
    }
}
