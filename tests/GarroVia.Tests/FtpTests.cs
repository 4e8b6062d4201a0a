/*
 * Exercises the FTP exchange mode end to end against a local FTP server whose user home is also
 * visible as a plain directory, so the tests read and write the remote Import and Export folders
 * with ordinary file calls. FtpSettings builds fresh database settings through TestEnv and
 * switches them to FTP. Each test starts the in-process HTTP server, signs in as admin and stops
 * the server in finally, so a failed assertion still shuts the listener down. The partition test
 * creates folders through the admin page, then runs the import and export services directly.
 */
using Xunit;

namespace GarroVia.Tests
{
    /// <summary>
    /// Runs the exchange through the vsftpd server that .ci/services starts on 127.0.0.1:2121,
    /// whose user galrevio has its home in /home/galrevio.
    /// </summary>
    public class FtpTests
    {
        /// <summary>
        /// The assertions look at the FTP user's home through the local file system, so they hold
        /// only when the FTP server runs on this machine with this home.
        /// </summary>
        private const string FtpHome = "/home/galrevio";

        private static AppSettings FtpSettings(int dbType)
        {
            AppSettings settings = TestEnv.NewSettings(dbType);
            settings.exchangeMode = 1;
            settings.serverFtp = "127.0.0.1";
            settings.portFtp = 2121;
            settings.userFtp = "galrevio";
            settings.passFtp = "galrevio";
            // Saving again overwrites the settings.xml that NewSettings wrote in local mode, so it
            // now carries the FTP values.
            settings.SaveSettings();
            return settings;
        }

        [Fact]
        public void Ftp_StorageTestOfTheSettingsPage_SucceedsAndReportsAWrongPassword()
        {
            AppSettings settings = FtpSettings(1);
            HttpServer server = TestEnv.StartServer(settings);
            try
            {
                using HttpClient client = AdminTests.SignIn(settings);
                Assert.Contains("FTP check completed", AdminTests.Text(AdminTests.Post(client, "/admin/test-storage")));
                // The same form is posted with passFtp overridden. The reply must carry both the
                // application's error prefix and the server's own refusal text.
                string refused = AdminTests.Text(AdminTests.Post(client, "/admin/test-storage", "passFtp", "wrong"));
                Assert.Contains("FTP connection error", refused);
                Assert.Contains("Login incorrect", refused);
            }
            finally
            {
                server.RequestStop();
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Ftp_PartitionFoldersImportAndExport_GoThroughTheServer(int dbType)
        {
            AppSettings settings = FtpSettings(dbType);
            // The FTP home is not fresh per test. A folder name with eight random hex characters
            // keeps folders and files from earlier runs from satisfying these checks.
            string folder = "Co" + Guid.NewGuid().ToString("N").Substring(0, 8);
            HttpServer server = TestEnv.StartServer(settings);
            try
            {
                using HttpClient client = AdminTests.SignIn(settings);
                Assert.Contains("Partition successfully saved.", AdminTests.Text(AdminTests.Post(client, "/admin/partitions/save",
                    "id", "0", "name", "Ftp", "prefix_url", "p1", "active", "on", "exchange_folder_name", folder)));
                // Nothing local creates these folders in FTP mode, so they can only exist here
                // because saving the partition made them on the server.
                Assert.True(Directory.Exists(Path.Combine(FtpHome, folder, "Import")));
                Assert.True(Directory.Exists(Path.Combine(FtpHome, folder, "Export")));

                Partitions partition = TestEnv.Query<Partitions>(settings, "select * from partitions").Single();
                foreach (var file in TestEnv.ReferenceFiles)
                {
                    // The files go straight into the FTP home, because WriteImportFile targets the
                    // local exchange root.
                    File.WriteAllText(Path.Combine(FtpHome, folder, "Import", file.Key + ".xml"), "<data>" + file.Value + "</data>");
                }
                new ImportService(settings, partition).StartImportPart();
                Assert.Equal(2, TestEnv.Query<client_d>(settings, "select * from client").Count);
                // One hash per reference file, thirteen in all.
                Assert.Equal(13, TestEnv.Query<imp_file_hash>(settings, "select * from imp_file_hash").Count);

                ExportTests.PostDocuments(settings, "V-1", true, "O-1");
                new ExportService(settings).StartExport();
                Assert.Contains("<doc_number>O-1</doc_number>", File.ReadAllText(Path.Combine(FtpHome, folder, "Export", "export1.xml")));
            }
            finally
            {
                server.RequestStop();
            }
        }
    }
}
