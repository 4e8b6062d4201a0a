/*
 * End-to-end tests of the admin web pages. Each test builds settings through TestEnv, starts the
 * HttpServer inside WithServer, and drives it with form posts that carry an HX-Request header.
 * They check status codes, redirect targets and text in the returned HTML. Saved settings are
 * checked by reading a fresh AppSettings from AppContext.BaseDirectory, and database rows through
 * TestEnv.Query. AdminClient gives each caller its own cookie container, so a new client starts
 * signed out, while SignIn returns a client whose session cookie carries later requests.
 */
using System.Diagnostics;
using System.Net;
using Xunit;

namespace GarroVia.Tests
{
    public class AdminTests
    {
        /// <summary>
        /// Redirects are not followed, so tests can assert the 302 and its Location. The
        /// certificate check accepts only a subject of CN=localhost, which the HTTPS test relies
        /// on.
        /// </summary>
        internal static HttpClient AdminClient(AppSettings settings, string scheme = "http")
        {
            var handler = new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() };
            handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => certificate.Subject == "CN=localhost";
            return new HttpClient(handler) { BaseAddress = new Uri(scheme + "://localhost:" + settings.portHttp) };
        }

        /// <summary>
        /// fields are name, value pairs: ("login", "admin", "password", "x") gives two form fields,
        /// and an odd count throws on the missing value. The HX-Request header marks each post as
        /// an htmx call, which changes how an unauthorized post is answered.
        /// </summary>
        internal static HttpResponseMessage Post(HttpClient client, string url, params string[] fields)
        {
            var values = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < fields.Length; i += 2)
            {
                values.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            }
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(values) };
            request.Headers.Add("HX-Request", "true");
            return client.SendAsync(request).Result;
        }

        internal static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        internal static HttpClient SignIn(AppSettings settings, string password = TestEnv.AdminPassword)
        {
            HttpClient client = AdminClient(settings);
            // A login is answered with 302; "Admin" here and "admin" in other tests both sign in,
            // so the login name is matched without regard to case.
            Assert.Equal(HttpStatusCode.Found, Post(client, "/admin/login", "login", "Admin", "password", password).StatusCode);
            return client;
        }

        private static void WithServer(AppSettings settings, Action action)
        {
            // The server is stopped in finally, so a failing assertion does not leave it running
            // for the next test.
            HttpServer server = TestEnv.StartServer(settings);
            try
            {
                action();
            }
            finally
            {
                server.RequestStop();
            }
        }

        [Fact]
        public void Admin_SignsInAndOut_RefusesAWrongPassword_AndSendsSignedOutRequestsToTheLogin()
        {
            AppSettings settings = TestEnv.NewSettings(1);
            WithServer(settings, () =>
            {
                using HttpClient client = AdminClient(settings);
                // Signed out, a page GET is redirected to /admin with 302, while the htmx post
                // below gets 401 and an HX-Redirect header, which htmx follows on the client side.
                HttpResponseMessage page = client.GetAsync("/admin/partitions").Result;
                Assert.Equal(HttpStatusCode.Found, page.StatusCode);
                Assert.Equal("/admin", page.Headers.Location.ToString());
                HttpResponseMessage htmx = Post(client, "/admin/save-settings", "settingsSection", "service");
                Assert.Equal(HttpStatusCode.Unauthorized, htmx.StatusCode);
                Assert.Equal("/admin", htmx.Headers.GetValues("HX-Redirect").Single());

                HttpResponseMessage wrong = Post(client, "/admin/login", "login", "admin", "password", "nope");
                Assert.Contains("Invalid login or password", Text(wrong));
                // A failed login sets no cookie, and /admin keeps showing the login form.
                Assert.False(wrong.Headers.Contains("Set-Cookie"));
                Assert.Contains("name=\"password\"", client.GetStringAsync("/admin").Result);

                Assert.Equal(HttpStatusCode.Found, Post(client, "/admin/login", "login", "admin", "password", TestEnv.AdminPassword).StatusCode);
                string settingsPage = client.GetStringAsync("/admin").Result;
                // After login /admin shows the settings form filled from TestEnv's settings, with
                // dbType 1 shown as PostgreSQL.
                Assert.Contains("name=\"serverSQL\" value=\"127.0.0.1\"", settingsPage);
                Assert.Contains("<option value=\"1\" selected>PostgreSQL</option>", settingsPage);
                Assert.Contains("/htmx.min.js", settingsPage);
                Assert.Contains("htmx", client.GetStringAsync("/htmx.min.js").Result);

                // Logout is a 302, after which a protected page redirects again.
                Assert.Equal(HttpStatusCode.Found, client.GetAsync("/admin/logout").Result.StatusCode);
                Assert.Equal(HttpStatusCode.Found, client.GetAsync("/admin/partitions").Result.StatusCode);
            });
        }

        [Fact]
        public void Admin_SavesEachSettingsSection_RefusesAnInvalidOne_AndChangesThePassword()
        {
            AppSettings settings = TestEnv.NewSettings(1);
            WithServer(settings, () =>
            {
                using HttpClient client = SignIn(settings);
                string root = Directory.CreateTempSubdirectory("gv_root_").FullName;
                Assert.Contains("Settings updated.", Text(Post(client, "/admin/save-settings", "settingsSection", "database", "dbType", "2",
                    "serverSQL", "127.0.0.1", "portSQL", "3306", "baseSQL", "other_db", "userSQL", "galrevio", "passwordSQL", "")));
                // Service changes answer with a restart notice; the address posted with a scheme
                // and a trailing slash is read back below as the bare host.
                Assert.Contains("Restart application", Text(Post(client, "/admin/save-settings", "settingsSection", "service",
                    "portHttp", settings.portHttp.ToString(), "serviceAddress", "https://sales.example/", "IntImport", "60", "IntExport", "70",
                    "TimeOutClient", "5", "CountThreadImport", "3")));
                // IntExport 0 is refused and leaves the saved 70 in place, as the check below
                // shows.
                string refused = Text(Post(client, "/admin/save-settings", "settingsSection", "service", "IntExport", "0"));
                Assert.Contains("Settings not saved", refused);
                Assert.Contains("Export interval must be greater than zero.", refused);
                Assert.Contains("Settings updated.", Text(Post(client, "/admin/save-settings", "settingsSection", "storage",
                    "exchangeMode", "0", "localExchangeRoot", root)));

                // A new AppSettings rereads the settings from the base directory, so these values
                // come from what was saved.
                var saved = new AppSettings(AppContext.BaseDirectory);
                Assert.Equal((2, 3306, "other_db", "galrevio"), (saved.dbType, saved.portSQL, saved.baseSQL, saved.passwordSQL));
                Assert.Equal(("sales.example", 60, 70, 3), (saved.serviceAddress, saved.IntImport, saved.IntExport, saved.CountThreadImport));
                Assert.Equal(root, saved.localExchangeRoot);

                // A wrong current password refuses the change. The accepted one is stored with a
                // pbkdf2$ prefix; after that the old password fails on a fresh client and the new
                // one signs in.
                Assert.Contains("Current admin password is invalid.", Text(Post(client, "/admin/save-settings", "settingsSection", "admin",
                    "adminLogin", "admin", "currentAdminPassword", "nope", "newAdminPassword", "n3w", "repeatAdminPassword", "n3w")));
                Assert.Contains("Settings updated.", Text(Post(client, "/admin/save-settings", "settingsSection", "admin", "adminLogin", "admin",
                    "currentAdminPassword", TestEnv.AdminPassword, "newAdminPassword", "n3w-pass", "repeatAdminPassword", "n3w-pass")));
                Assert.StartsWith("pbkdf2$", new AppSettings(AppContext.BaseDirectory).adminPassword);
                Assert.Contains("Invalid login or password", Text(Post(AdminClient(settings), "/admin/login", "login", "admin", "password", TestEnv.AdminPassword)));
                SignIn(settings, "n3w-pass").Dispose();
            });
        }

        [Fact]
        public void Admin_TestsTheDatabase_CreatesOne_AndTestsTheStorage()
        {
            AppSettings settings = TestEnv.NewSettings(2);
            WithServer(settings, () =>
            {
                using HttpClient client = SignIn(settings);
                // With no fields the saved settings are tested; a posted passwordSQL overrides
                // only that value and makes the test fail.
                Assert.Contains("DB test successful", Text(Post(client, "/admin/test-db")));
                Assert.Contains("DB connection error", Text(Post(client, "/admin/test-db", "passwordSQL", "wrong")));

                // A random suffix gives each run a new database name. create-db also saves it as
                // baseSQL, and a second create with the same name is refused.
                string name = "gv_test_created_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                Assert.Contains("Database created successfully", Text(Post(client, "/admin/create-db", "baseSQL", name)));
                Assert.Equal(name, new AppSettings(AppContext.BaseDirectory).baseSQL);
                Assert.Contains("Database already exists", Text(Post(client, "/admin/create-db", "baseSQL", name)));

                // With no fields the check passes; a local root that does not exist is reported.
                Assert.Contains("Local storage check completed", Text(Post(client, "/admin/test-storage")));
                Assert.Contains("Local exchange root folder does not exist.", Text(Post(client, "/admin/test-storage", "localExchangeRoot", "/nonexistent/gv")));
            });
        }

        /// <summary>
        /// Runs once for each database type, 1 and 2.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Admin_SavesAPartitionWithItsFolders_RefusesADuplicatePrefix_ClearsAndDeletesIt(int dbType)
        {
            AppSettings settings = TestEnv.NewSettings(dbType);
            WithServer(settings, () =>
            {
                using HttpClient client = SignIn(settings);
                using var api = new HttpClient { BaseAddress = client.BaseAddress };
                // An unknown prefix is 404. Once the partition exists, the same path is 401
                // without credentials, and after deletion it is 404 again.
                Assert.Equal(HttpStatusCode.NotFound, api.GetAsync("/north/api/revision").Result.StatusCode);

                // Checkboxes post "on". Saving creates Import and Export folders under the
                // exchange folder and returns an out-of-band swap for the page.
                string saved = Text(Post(client, "/admin/partitions/save", "id", "0", "name", "North", "prefix_url", "north", "active", "on",
                    "exchange_folder_name", "NorthCo", "min_vers", "1.0", "arch_depth", "14", "use_discount", "on"));
                Assert.Contains("Partition successfully saved.", saved);
                Assert.Contains("hx-swap-oob", saved);
                Assert.True(Directory.Exists(Path.Combine(settings.localExchangeRoot, "NorthCo", "Import")));
                Assert.True(Directory.Exists(Path.Combine(settings.localExchangeRoot, "NorthCo", "Export")));
                Assert.Equal(HttpStatusCode.Unauthorized, api.GetAsync("/north/api/revision").Result.StatusCode);

                Partitions partition = TestEnv.Query<Partitions>(settings, "select * from partitions").Single();
                Assert.Equal((14, true, "1.0"), (partition.arch_depth, partition.use_discount, partition.min_vers));
                string list = client.GetStringAsync("/admin/partitions").Result;
                Assert.Contains("<td>North</td>", list);
                Assert.Contains("value=\"NorthCo\"", client.GetStringAsync("/admin/partitions/edit?id=" + partition.id).Result);

                // "NORTH" clashes with "north", so the prefix check ignores case.
                Assert.Contains("URL Prefix must be unique.", Text(Post(client, "/admin/partitions/save", "id", "0", "name", "Other",
                    "prefix_url", "NORTH", "exchange_folder_name", "Other")));

                // Clear removes the imported reference rows but keeps the partition.
                TestEnv.ImportReferenceData(settings, partition);
                Assert.Contains("Clear complete", Text(Post(client, "/admin/partitions/clear", "id", partition.id.ToString())));
                Assert.Empty(TestEnv.Query<client_d>(settings, "select * from client"));
                Assert.Single(TestEnv.Query<Partitions>(settings, "select * from partitions"));

                Assert.Contains("Deletion complete", Text(Post(client, "/admin/partitions/delete", "id", partition.id.ToString())));
                Assert.Contains("No partitions yet.", client.GetStringAsync("/admin/partitions").Result);
                Assert.Equal(HttpStatusCode.NotFound, api.GetAsync("/north/api/revision").Result.StatusCode);
            });
        }

        [Fact]
        public void Admin_ListsAndShowsLogFiles_AndRefusesAFileOutsideLogs()
        {
            AppSettings settings = TestEnv.NewSettings(1);
            WithServer(settings, () =>
            {
                using HttpClient client = SignIn(settings);
                // The first log file found is used; it must already hold the sign-in message
                // logged above.
                string file = Path.GetFileName(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "logs"), "*.log").First());
                Assert.Contains("<option value=\"" + file + "\">", client.GetStringAsync("/admin/logs").Result);
                Assert.Contains(file, client.GetStringAsync("/admin/logs/list").Result);
                Assert.Contains("Admin login successful", client.GetStringAsync("/admin/logs/content?file=" + file).Result);
                // A name that climbs out of the logs folder is refused with 500.
                Assert.Equal(HttpStatusCode.InternalServerError, client.GetAsync("/admin/logs/content?file=../settings.xml").Result.StatusCode);
            });
        }

        [Fact]
        public void Admin_SetLang_TurnsThePageWithACompiledCatalog()
        {
            AppSettings settings = TestEnv.NewSettings(1);
            string dir = Path.Combine(AppContext.BaseDirectory, "locale", "de", "LC_MESSAGES");
            Directory.CreateDirectory(dir);
            // A German catalog with one entry is written and compiled with msgfmt, which must be
            // on the PATH. The locales are then reloaded so that de is offered.
            File.WriteAllText(Path.Combine(dir, "messages.po"), "msgid \"\"\nmsgstr \"Content-Type: text/plain; charset=UTF-8\\n\"\n\nmsgid \"Sign in\"\nmsgstr \"Anmelden\"\n");
            Process.Start("msgfmt", new[] { "-o", Path.Combine(dir, "messages.mo"), Path.Combine(dir, "messages.po") }).WaitForExit();
            LocaleManager.ReloadLocales(AppContext.BaseDirectory);
            try
            {
                WithServer(settings, () =>
                {
                    using HttpClient client = AdminClient(settings);
                    Assert.Contains("<option value=\"de\">DE</option>", client.GetStringAsync("/admin").Result);
                    // A returnUrl starting with // is not followed; the redirect goes to /admin
                    // instead.
                    HttpResponseMessage redirect = client.GetAsync("/admin/set-lang?lang=de&returnUrl=//elsewhere").Result;
                    Assert.Equal("/admin", redirect.Headers.Location.ToString());
                    string page = client.GetStringAsync("/admin").Result;
                    Assert.Contains("<html lang=\"de\">", page);
                    Assert.Contains("<title>Anmelden</title>", page);
                    // Choosing a language also saves it as the default in settings.
                    Assert.Equal("de", new AppSettings(AppContext.BaseDirectory).DefaultLanguage);
                });
            }
            finally
            {
                // The locale folder is removed and English restored, so later tests see the
                // English texts.
                Directory.Delete(Path.Combine(AppContext.BaseDirectory, "locale"), true);
                LocaleManager.ReloadLocales(AppContext.BaseDirectory);
                LocaleManager.SetLanguage("en");
            }
        }

        [Fact]
        public void Admin_AnswersOverHttpsWithTheBundledCertificate()
        {
            AppSettings settings = TestEnv.NewSettings(1);
            // With useHttps the same admin page answers over TLS, and AdminClient's CN=localhost
            // check accepts the certificate.
            settings.useHttps = true;
            WithServer(settings, () =>
            {
                using HttpClient client = AdminClient(settings, "https");
                Assert.Contains("name=\"login\"", client.GetStringAsync("/admin").Result);
            });
        }
    }
}
