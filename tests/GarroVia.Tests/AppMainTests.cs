/*
 * Runs the whole application through AppMain. Settings with one-unit import and export intervals
 * are saved first, along with an agent import file and an unexported visit. The test waits until
 * the background work imports the agents and writes export1.xml. It then changes the HTTP port
 * through the admin pages, restarts, and checks that the old port closes and the login page
 * answers on the new one. Stop in the finally block must close the port.
 */
using Dapper.Contrib.Extensions;
using Xunit;

namespace GarroVia.Tests
{
    public class AppMainTests
    {
        /// <summary>
        /// Polls up to 200 times with 100 ms sleeps (about 20 s), then checks once more so the
        /// failure message names what never happened.
        /// </summary>
        private static void WaitFor(Func<bool> condition, string what)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition(), what);
        }

        [Fact]
        public void AppMain_StartImportsExportsAndServes_RestartsOnTheSavedPort_AndStopCloses()
        {
            AppSettings settings = TestEnv.NewSettings(1);
            settings.IntImport = 1;
            settings.IntExport = 1;
            // Saved to disk before AppMain starts, because AppMain is constructed without a
            // settings object.
            settings.SaveSettings();
            Partitions partition = TestEnv.NewPartition(settings);
            TestEnv.WriteImportFile(settings, partition, "agent", TestEnv.ReferenceFiles["agent"]);
            using (var db = ConnectionUtils.GetConnection(settings))
            {
                db.Open();
                // Inserted directly with doc_export false, so the background export has a visit to
                // write.
                db.Insert(new doc_visit_d { doc_number = "V-5", part = partition.id, doc_export = false });
            }

            var app = new AppMain();
            app.Start();
            try
            {
                TestEnv.WaitForPort(settings.portHttp, true);
                WaitFor(() => TestEnv.Query<agent_d>(settings, "select * from agent").Count == 2, "the agents are imported");
                WaitFor(() => File.Exists(Path.Combine(Utils.GetPartitionExportPath(settings, partition), "export1.xml")), "the visit is exported");

                int newPort = TestEnv.FreePort();
                using HttpClient client = AdminTests.SignIn(settings);
                Assert.Contains("Settings updated.", AdminTests.Text(AdminTests.Post(client, "/admin/save-settings", "settingsSection", "service",
                    "portHttp", newPort.ToString(), "serviceAddress", "localhost", "IntImport", "1", "IntExport", "1", "TimeOutClient", "5", "CountThreadImport", "2")));
                Assert.Contains("Restart started", AdminTests.Text(AdminTests.Post(client, "/admin/restart-application")));
                TestEnv.WaitForPort(settings.portHttp, false);
                TestEnv.WaitForPort(newPort, true);
                // The local settings are moved to the new port because AdminClient builds its
                // address from settings.portHttp.
                settings.portHttp = newPort;
                using HttpClient moved = AdminTests.AdminClient(settings);
                Assert.Contains("name=\"login\"", moved.GetStringAsync("/admin").Result);
            }
            finally
            {
                app.Stop();
            }
            // After Stop, the port must stop accepting connections.
            TestEnv.WaitForPort(settings.portHttp, false);
        }
    }
}
