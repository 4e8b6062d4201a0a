/*
 * Serves the admin web interface. Handle matches the normalized path and HTTP method against a
 * fixed route list, dispatches to page renderers or form actions, and each handler writes its own
 * response. Pages come from HTML templates in the htm folder: {{placeholder}} tokens are replaced
 * and {{i18n:key}} tokens are translated through LocaleManager. htmx callers get fragments, and
 * partition actions return out-of-band swaps that refresh the message, the list and the form
 * together. Settings are reloaded from disk on each use, edited one section at a time and saved
 * back, while partitions are read and written through Dapper on connections built from those
 * settings. Login, logout and language switching need no session, and the settings page shows the
 * login form when there is none; every other route calls EnsureAuthorized first.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.AspNetCore.Http;
using NLog;
using System.Data;
using System.Data.Common;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace GarroVia
{
    /// <summary>
    /// The two callback properties are the only settable members, and each request reloads settings
    /// and templates from disk rather than keeping them here.
    /// </summary>
    internal static class AdminRequestHandler
    {
        /// <summary>
        /// Records login outcomes with the caller's remote IP address, saves, restart requests and
        /// handler errors.
        /// </summary>
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Marks stored admin passwords in the PBKDF2 form 'pbkdf2$iterations$salt$hash'.
        /// VerifyAdminPassword compares a stored value without this marker against
        /// GetLegacyPasswordHash instead.
        /// </summary>
        private const string PasswordHashPrefix = "pbkdf2$";
        /// <summary>
        /// Iteration count written into new hashes. Verification reads the count stored inside each
        /// hash, so changing this constant affects only passwords set afterwards.
        /// </summary>
        private const int PasswordHashIterations = 100000;
        /// <summary>
        /// Callback that re-reads the active partitions. If it is null, ReloadPartitions reports
        /// this to the user and TryReloadPartitions only logs it; both catch exceptions it throws.
        /// </summary>
        public static Action? ReloadPartitionsAction { get; set; }
        /// <summary>
        /// Callback that restarts the application services. While it is null, the restart route
        /// answers that restart is not available.
        /// </summary>
        public static Action? RequestRestartAction { get; set; }

        /// <summary>
        /// Entry point for every admin request. Before routing, it drops expired sessions, reloads
        /// the locale files and fixes the UI language. Routing compares the upper-cased method and
        /// the normalized path exactly, so '/Admin/Partitions/' reaches the same branch as
        /// '/admin/partitions'. Any other method and path combination gets a translated 404 in
        /// plain text.
        /// </summary>
        public static void Handle(HttpContext context)
        {
            AdminSessionStore.CleanupExpired();
            LocaleManager.LoadLocales(AppContext.BaseDirectory);
            AppSettings settings = LoadSettings();
            // When no default language is stored yet, the first request picks one from the
            // browser's Accept-Language header and saves it. Later requests then skip this block
            // and use the stored value.
            if (string.IsNullOrWhiteSpace(settings.DefaultLanguage))
            {
                string acceptLanguage = context.Request.Headers["Accept-Language"].ToString();
                settings.DefaultLanguage = LocaleManager.FindBestLanguage(acceptLanguage);
                settings.SaveSettings();
            }

            // The language is set before any rendering, so every LocaleManager._ call below,
            // including the texts in the catch block, uses it.
            LocaleManager.SetLanguage(settings.DefaultLanguage);
            // Example: '/Admin/Logs/?x=1' becomes '/admin/logs' once GetPath cuts the query and
            // NormalizePath removes the trailing slash and lower-cases it.
            string path = NormalizePath(GetPath(GetRawUrl(context)));
            string method = (context.Request.Method ?? string.Empty).ToUpperInvariant();

            try
            {
                if (method == "GET" && path == "/admin")
                {
                    ShowSettingsPage(context, null, null, null);
                    return;
                }

                if (method == "GET" && path == "/admin/set-lang")
                {
                    SetLanguage(context);
                    return;
                }

                if (method == "GET" && path == "/admin/partitions")
                {
                    ShowPartitionsPage(context, null, GetRequestedPartitionId(context));
                    return;
                }

                if (method == "GET" && path == "/admin/partitions/edit")
                {
                    ShowPartitionEditor(context);
                    return;
                }

                if (method == "GET" && path == "/admin/logs")
                {
                    ShowLogsPage(context);
                    return;
                }

                if (method == "GET" && path == "/admin/logs/list")
                {
                    ShowLogFiles(context);
                    return;
                }

                if (method == "GET" && path == "/admin/logs/content")
                {
                    ShowLogContent(context);
                    return;
                }

                if (method == "POST" && path == "/admin/login")
                {
                    Login(context);
                    return;
                }

                if (method == "POST" && path == "/admin/save-settings")
                {
                    SaveSettings(context);
                    return;
                }

                if (method == "POST" && path == "/admin/restart-application")
                {
                    RestartApplication(context);
                    return;
                }

                if (method == "POST" && path == "/admin/test-db")
                {
                    TestDatabase(context);
                    return;
                }

                if (method == "POST" && path == "/admin/create-db")
                {
                    CreateDatabase(context);
                    return;
                }

                if (method == "POST" && path == "/admin/test-storage")
                {
                    TestStorage(context);
                    return;
                }

                if (method == "POST" && path == "/admin/reload-partitions")
                {
                    ReloadPartitions(context);
                    return;
                }

                if (method == "POST" && path == "/admin/partitions/save")
                {
                    SavePartition(context);
                    return;
                }

                if (method == "POST" && path == "/admin/partitions/delete")
                {
                    DeletePartition(context);
                    return;
                }

                if (method == "POST" && path == "/admin/partitions/clear")
                {
                    ClearPartitionData(context);
                    return;
                }

                // Logout is a plain GET and needs no session. Calling it without a session still
                // redirects to /admin.
                if (method == "GET" && path == "/admin/logout")
                {
                    AdminSessionStore.SignOut(context);
                    Redirect(context, "/admin");
                    return;
                }

                WriteText(context, 404, LocaleManager._("Not Found"), "text/plain; charset=utf-8");
            }
            catch (Exception ex)
            {
                // Any exception thrown by a route handler ends here. htmx callers get a 500
                // fragment whose details are the exception message passed to the translator as a
                // key, so an untranslated message shows as written. Other callers get only a
                // generic plain-text error.
                logger.Error(ex, "Admin handler error {0} {1}", context.Request.Method, GetRawUrl(context));
                if (IsHtmxRequest(context))
                {
                    WriteHtml(context, 500, RenderMessage(LocaleManager._("Error"), LocaleManager._(ex.Message), false));
                }
                else
                {
                    WriteText(context, 500, LocaleManager._("Error"), "text/plain; charset=utf-8");
                }
            }
        }

        /// <summary>
        /// Renders either the login form or the full settings page, depending on the session.
        /// Without a session, saveMessageHtml becomes the login error box and loginValue refills
        /// the login field. The DB and FTP message arguments are used only on the settings page.
        /// </summary>
        private static void ShowSettingsPage(
            HttpContext context,
            string? saveMessageHtml,
            string? dbMessageHtml,
            string? ftpMessageHtml,
            string loginValue = "")
        {
            if (!AdminSessionStore.IsAuthorized(context))
            {
                string loginTemplate = LoadTemplate("login.htm");
                loginTemplate = loginTemplate.Replace("{{messageHtml}}", saveMessageHtml ?? string.Empty);
                loginTemplate = loginTemplate.Replace("{{langOptions}}", BuildLanguageOptionsHtml());
                // loginValue is the text the user submitted, so it is attribute-encoded before it
                // goes into the input's value.
                loginTemplate = loginTemplate.Replace("{{loginValue}}", HtmlAttribute(loginValue ?? string.Empty));
                WriteHtml(context, 200, TranslateHtml(loginTemplate));
                return;
            }

            AppSettings settings = LoadSettings();
            string html = RenderSettingsPage(settings, saveMessageHtml, dbMessageHtml, ftpMessageHtml);

            WriteHtml(context, 200, html);
        }

        /// <summary>
        /// Switches the UI language from the 'lang' query value, saves it as the default and
        /// redirects back. An empty or unsupported code changes nothing but still redirects. The
        /// return URL falls back to /admin unless IsLocalUrl accepts it.
        /// </summary>
        private static void SetLanguage(HttpContext context)
        {
            string langCode = context.Request.Query["lang"].ToString();
            string returnUrl = context.Request.Query["returnUrl"].ToString();
            if (string.IsNullOrWhiteSpace(returnUrl) || !IsLocalUrl(returnUrl))
            {
                returnUrl = "/admin";
            }

            if (!string.IsNullOrWhiteSpace(langCode) && LocaleManager.IsSupportedLanguage(langCode))
            {
                // SetLanguage returns the normalized code, and that form is stored rather than the
                // raw query value.
                string normalized = LocaleManager.SetLanguage(langCode);
                AppSettings settings = LoadSettings();
                settings.DefaultLanguage = normalized;
                settings.SaveSettings();
            }

            Redirect(context, returnUrl);
        }

        /// <summary>
        /// Accepts only site-relative paths as redirect targets. The URL must start with '/',
        /// contain no control characters, and must not start with '//' or '/\', which browsers read
        /// as a link to another host. Examples: '/admin/logs' and '/' pass; '//example.com' and
        /// 'admin' fail.
        /// </summary>
        private static bool IsLocalUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || url[0] != '/')
            {
                return false;
            }

            foreach (char ch in url)
            {
                if (char.IsControl(ch))
                {
                    return false;
                }
            }

            return url.Length == 1 || (url[1] != '/' && url[1] != '\\');
        }

        /// <summary>
        /// Full partitions page. It loads all partitions, keeps the requested id if that row exists
        /// or else falls back to the first row, and renders the list and the form together. Loading
        /// opens a database connection, so a database error reaches Handle's catch and becomes a
        /// 500.
        /// </summary>
        private static void ShowPartitionsPage(HttpContext context, string? messageHtml, long requestedId)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            AppSettings settings = LoadSettings();
            List<Partitions> items = LoadPartitions(settings);
            long selectedId = ResolveSelectedPartitionId(items, requestedId);
            string html = RenderPartitionsPage(items, selectedId, messageHtml, settings);
            WriteHtml(context, 200, html);
        }

        /// <summary>
        /// Returns the form for the partition named by the 'id' query value. A missing,
        /// non-positive or unknown id gives an empty new-partition form.
        /// </summary>
        private static void ShowPartitionEditor(HttpContext context)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            AppSettings settings = LoadSettings();
            Partitions item = LoadPartitionByRequest(settings, context);
            string html = RenderPartitionForm(item, settings);
            WriteHtml(context, 200, html);
        }

        /// <summary>
        /// Full log viewer page. The file list is built on the server, and file content is fetched
        /// separately through /admin/logs/content.
        /// </summary>
        private static void ShowLogsPage(HttpContext context)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            string template = LoadTemplate("logs.htm");
            template = template.Replace("{{menuHtml}}", BuildMenuHtml("/admin/logs"));
            template = template.Replace("{{logFilesOptions}}", RenderLogFilesList());
            WriteHtml(context, 200, TranslateHtml(template));
        }

        /// <summary>
        /// Returns only the option list, so the page can refresh the file selector without a full
        /// reload.
        /// </summary>
        private static void ShowLogFiles(HttpContext context)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            WriteHtml(context, 200, RenderLogFilesList());
        }

        /// <summary>
        /// Returns a log file's text, HTML-encoded. The 'file' value is a path relative to the logs
        /// folder, as RenderLogFilesList produces it. It is resolved to a full path and refused
        /// unless it stays under that folder and ends in .log.
        /// </summary>
        private static void ShowLogContent(HttpContext context)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            string file = context.Request.Query["file"].ToString();
            if (string.IsNullOrWhiteSpace(file))
            {
                WriteHtml(context, 200, Html(LocaleManager._("Select a log file.")));
                return;
            }

            // The root gets a trailing separator before the prefix test, so a sibling such as
            // 'logs2/x.log' cannot pass as being inside 'logs'. Example: file '../settings.xml'
            // resolves outside the root and is refused.
            string logsRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "logs"));
            string fullPath = Path.GetFullPath(Path.Combine(logsRoot, file));
            string rootPrefix = logsRoot.EndsWith(Path.DirectorySeparatorChar)
                ? logsRoot
                : logsRoot + Path.DirectorySeparatorChar;
            // Paths compare case-insensitively on Windows and case-sensitively elsewhere, matching
            // the default file-system behavior of each.
            StringComparison pathComparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            if (!fullPath.StartsWith(rootPrefix, pathComparison) ||
                !string.Equals(Path.GetExtension(fullPath), ".log", StringComparison.OrdinalIgnoreCase))
            {
                // Both refusals throw, so the caller sees Handle's generic 500 response rather
                // than a specific message.
                throw new InvalidOperationException("Invalid log file path.");
            }

            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("Log file not found.", fullPath);
            }

            // ReadWrite and Delete sharing lets the file be read while the logger still has it
            // open for writing or rotation.
            using (FileStream stream = new FileStream(
                       fullPath,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                WriteHtml(context, 200, Html(reader.ReadToEnd()));
            }
        }

        /// <summary>
        /// Lists every .log file under the logs folder and its subfolders as option elements. Each
        /// value is the path relative to that folder, written with forward slashes. A missing
        /// folder and an empty one both yield a single disabled 'No log files.' option.
        /// </summary>
        private static string RenderLogFilesList()
        {
            string logsRoot = Path.Combine(AppContext.BaseDirectory, "logs");
            if (!Directory.Exists(logsRoot))
            {
                return "<option value=\"\" disabled>" + Html(LocaleManager._("No log files.")) + "</option>";
            }

            // Files directly in the root sort first (key 0), then files in subfolders, each group
            // alphabetically ignoring case. Example order: 'app.log', 'Zeta.log', 'archive/a.log'.
            List<string> files = Directory.GetFiles(logsRoot, "*.log", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(logsRoot, file).Replace('\\', '/'))
                .OrderBy(file => file.Contains('/') ? 1 : 0)
                .ThenBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (files.Count == 0)
            {
                return "<option value=\"\" disabled>" + Html(LocaleManager._("No log files.")) + "</option>";
            }

            var sb = new StringBuilder();
            foreach (string file in files)
            {
                sb.Append("<option value=\"").Append(HtmlAttribute(file)).Append("\">");
                sb.Append(Html(file));
                sb.Append("</option>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Checks the posted credentials against the settings. On success it opens a session and
        /// redirects to /admin; on failure it re-renders the login form with an error and the typed
        /// login kept. The login name matches ignoring case and surrounding spaces, while the
        /// password goes through VerifyAdminPassword.
        /// </summary>
        private static void Login(HttpContext context)
        {
            Dictionary<string, string> form = ReadForm(context);
            string login = GetFormValue(form, "login").Trim();
            string password = GetFormValue(form, "password");

            AppSettings current = LoadSettings();
            // With no login or no stored password configured, every attempt is refused before any
            // password check runs.
            if (string.IsNullOrWhiteSpace(current.adminLogin) || string.IsNullOrWhiteSpace(current.adminPassword))
            {
                logger.Warn("Admin login rejected because admin credentials are not configured from {0}", context.Connection.RemoteIpAddress);
                ShowSettingsPage(context, RenderMessage(LocaleManager._("Login Error"), LocaleManager._("Admin credentials are not configured."), false), null, null, login);
                return;
            }

            if (string.Equals(login, current.adminLogin, StringComparison.OrdinalIgnoreCase) &&
                VerifyAdminPassword(password, current.adminPassword))
            {
                logger.Info("Admin login successful for user '{0}' from {1}", login, context.Connection.RemoteIpAddress);
                AdminSessionStore.SignIn(context);
                Redirect(context, "/admin");
            }
            else
            {
                logger.Warn("Admin login failed for user '{0}' from {1}", login, context.Connection.RemoteIpAddress);
                ShowSettingsPage(context, RenderMessage(LocaleManager._("Login Error"), LocaleManager._("Invalid login or password"), false), null, null, login);
            }
        }

        /// <summary>
        /// Saves one settings section per request, chosen by the 'settingsSection' form field. Each
        /// Apply method starts from a freshly loaded settings object and copies in only its own
        /// section's fields, so other sections keep their stored values. Nothing is saved if
        /// validation fails, and the reply is a message fragment either way.
        /// </summary>
        private static void SaveSettings(HttpContext context)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            AppSettings current = LoadSettings();
            Dictionary<string, string> form = ReadForm(context);
            string section = GetFormValue(form, "settingsSection").Trim().ToLowerInvariant();
            AppSettings settings = current;
            string validationError = string.Empty;
            // restartNeeded compares the listed fields of the stored and submitted settings, and
            // any difference adds a restart request to the success message. serviceAddress is not
            // among the compared service fields, and the admin section never sets the flag.
            bool restartNeeded = false;
            switch (section)
            {
                case "database":
                    settings = ApplyDatabaseForm(current, form);
                    validationError = ValidateDatabaseSettings(settings);
                    restartNeeded = current.dbType != settings.dbType ||
                                    current.serverSQL != settings.serverSQL ||
                                    current.portSQL != settings.portSQL ||
                                    current.baseSQL != settings.baseSQL ||
                                    current.WindowsAuthentication != settings.WindowsAuthentication ||
                                    current.userSQL != settings.userSQL ||
                                    current.passwordSQL != settings.passwordSQL;
                    break;
                case "service":
                    settings = ApplyServiceForm(current, form);
                    validationError = ValidateServiceSettings(settings);
                    restartNeeded = current.portHttp != settings.portHttp ||
                                    current.IntImport != settings.IntImport ||
                                    current.IntExport != settings.IntExport ||
                                    current.TimeOutClient != settings.TimeOutClient ||
                                    current.CountThreadImport != settings.CountThreadImport;
                    break;
                case "storage":
                    settings = ApplyStorageForm(current, form);
                    validationError = ValidateStorageSettings(settings);
                    restartNeeded = current.exchangeMode != settings.exchangeMode ||
                                    current.localExchangeRoot != settings.localExchangeRoot ||
                                    current.serverFtp != settings.serverFtp ||
                                    current.useSslFtp != settings.useSslFtp ||
                                    current.portFtp != settings.portFtp ||
                                    current.userFtp != settings.userFtp ||
                                    current.passFtp != settings.passFtp;
                    break;
                case "admin":
                    // ApplyAdminForm validates while it reads, because the password checks need
                    // the raw form fields, so this case has no separate Validate call.
                    settings = ApplyAdminForm(current, form, out validationError);
                    break;
                // An unknown or missing section saves nothing and reports an error.
                default:
                    validationError = LocaleManager._("Unknown settings section.");
                    break;
            }

            if (!string.IsNullOrEmpty(validationError))
            {
                WriteHtml(context, 200, RenderMessage(LocaleManager._("Settings not saved"), validationError, false));
                return;
            }

            // The whole settings object is written. Because it was loaded just before, it differs
            // from the file on disk only in the submitted section.
            settings.SaveSettings();
            AdminSessionStore.SignIn(context);
            logger.Info("Admin settings section '{0}' saved from web interface", section);

            string message = LocaleManager._("Settings updated.");
            if (restartNeeded)
            {
                message += Environment.NewLine + LocaleManager._("Restart application to apply all changes.");
            }

            WriteHtml(context, 200, RenderMessage(LocaleManager._("Saved"), message, true));
        }

        /// <summary>
        /// Tries to open a connection with the form's database values without saving them. The
        /// connection is opened and disposed at once. The reply lists the database type, server,
        /// database and authorization mode, plus the driver's exception message on failure.
        /// </summary>
        private static void TestDatabase(HttpContext context)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            AppSettings current = LoadSettings();
            Dictionary<string, string> form = ReadForm(context);
            AppSettings settings = ApplyDatabaseForm(current, form);
            string validationError = ValidateDatabaseSettings(settings);
            if (!string.IsNullOrEmpty(validationError))
            {
                WriteHtml(context, 200, RenderMessage(LocaleManager._("DB test not executed"), validationError, false));
                return;
            }

            try
            {
                using (DbConnection connection = ConnectionUtils.GetConnection(settings))
                {
                    connection.Open();
                }

                string details =
                    LocaleManager._("Connection established.") + Environment.NewLine +
                    LocaleManager._("DB Type:") + " " + GetDbTypeName(settings.dbType) + Environment.NewLine +
                    LocaleManager._("Server:") + " " + settings.serverSQL + Environment.NewLine +
                    LocaleManager._("Database:") + " " + settings.baseSQL + Environment.NewLine +
                    LocaleManager._("Authorization:") + " " + GetAuthModeText(settings);

                WriteHtml(context, 200, RenderMessage(LocaleManager._("DB test successful"), details, true));
            }
            catch (Exception ex)
            {
                string details =
                    LocaleManager._("Failed to connect.") + Environment.NewLine +
                    LocaleManager._("DB Type:") + " " + GetDbTypeName(settings.dbType) + Environment.NewLine +
                    LocaleManager._("Server:") + " " + settings.serverSQL + Environment.NewLine +
                    LocaleManager._("Database:") + " " + settings.baseSQL + Environment.NewLine +
                    LocaleManager._("Authorization:") + " " + GetAuthModeText(settings) + Environment.NewLine + Environment.NewLine +
                    ex.Message;

                WriteHtml(context, 200, RenderMessage(LocaleManager._("DB connection error"), details, false));
            }
        }

        /// <summary>
        /// Validates the form's database values and asks DbInitializerUtils to create a new
        /// database with them. Settings are saved only when creation succeeds, so a failed attempt
        /// leaves the stored database settings as they were.
        /// </summary>
        private static void CreateDatabase(HttpContext context)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            AppSettings current = LoadSettings();
            Dictionary<string, string> form = ReadForm(context);
            AppSettings settings = ApplyDatabaseForm(current, form);
            string validationError = ValidateDatabaseSettings(settings);
            if (!string.IsNullOrEmpty(validationError))
            {
                WriteHtml(context, 200, RenderMessage(LocaleManager._("DB creation failed"), validationError, false));
                return;
            }

            DbInitializerUtils.DbActionResult result = DbInitializerUtils.CreateNewDatabase(settings);
            if (result.Success)
            {
                settings.SaveSettings();
                logger.Info("Database created and settings saved from web interface");
            }

            WriteHtml(context, 200, RenderMessage(LocaleManager._(result.Summary), LocaleManager._(result.Details), result.Success));
        }

        /// <summary>
        /// Follows the same pattern as TestDatabase for the exchange storage. Form values go onto a
        /// fresh settings copy, are validated and are tested through StorageTester without being
        /// saved.
        /// </summary>
        private static void TestStorage(HttpContext context)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            AppSettings current = LoadSettings();
            Dictionary<string, string> form = ReadForm(context);
            AppSettings settings = ApplyStorageForm(current, form);
            string validationError = ValidateStorageSettings(settings);
            if (!string.IsNullOrEmpty(validationError))
            {
                WriteHtml(context, 200, RenderMessage(LocaleManager._("Storage test not executed"), validationError, false));
                return;
            }

            StorageTestResult result = StorageTester.TestConnection(settings);
            WriteHtml(context, 200, RenderMessage(LocaleManager._(result.Summary), LocaleManager._(result.Details), result.Success));
        }

        /// <summary>
        /// The success reply is written before the callback runs, so it is sent whatever the
        /// callback does. An exception from the callback can therefore only be logged.
        /// </summary>
        private static void RestartApplication(HttpContext context)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            if (RequestRestartAction == null)
            {
                WriteHtml(context, 200, RenderMessage(LocaleManager._("Restart application"), LocaleManager._("Restart is not available."), false));
                return;
            }

            logger.Info("Application restart requested from admin panel from {0}", context.Connection.RemoteIpAddress);
            WriteHtml(context, 200, RenderMessage(
                LocaleManager._("Restart started"),
                LocaleManager._("Application services are restarting. Refresh the page in a few seconds."),
                true));

            try
            {
                RequestRestartAction.Invoke();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Application restart action error");
            }
        }

        /// <summary>
        /// Runs the reload callback and answers with an out-of-band update of the message, list and
        /// form. The posted 'id' keeps the partition being edited selected. Every outcome,
        /// including an exception, returns status 200 so that htmx swaps the message in.
        /// </summary>
        private static void ReloadPartitions(HttpContext context)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            AppSettings settings = LoadSettings();
            Dictionary<string, string> form = ReadForm(context);
            long currentId = ParseLong(GetFormValue(form, "id"), 0);

            try
            {
                if (ReloadPartitionsAction == null)
                {
                    string missingHandlerMessage = RenderMessage(LocaleManager._("Reload partitions"), LocaleManager._("Partition reload handler is not registered."), false);
                    WriteHtml(context, 200, BuildPartitionsOobResponse(settings, currentId, missingHandlerMessage));
                    return;
                }

                ReloadPartitionsAction.Invoke();
                string successMessage = RenderMessage(
                    LocaleManager._("Reload partitions"),
                    LocaleManager._("List of active partitions has been re-read from the database."),
                    true);
                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, currentId, successMessage));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Reload partitions error");
                string errorMessage = RenderMessage(LocaleManager._("Reload partitions"), LocaleManager._(ex.Message), false);
                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, currentId, errorMessage));
            }
        }

        /// <summary>
        /// Creates or updates a partition in a fixed order: look up or create the record, apply the
        /// form, validate the partition, validate the storage settings, create the exchange
        /// folders, and only then write to the database. A validation or folder failure therefore
        /// leaves the database unchanged.
        /// </summary>
        private static void SavePartition(HttpContext context)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            AppSettings settings = LoadSettings();
            Dictionary<string, string> form = ReadForm(context);
            long id = ParseLong(GetFormValue(form, "id"), 0);
            // An id of 0 or less means a new partition. A positive id that no longer exists gives
            // null and a 'not found' reply.
            Partitions? item = id > 0 ? LoadPartition(settings, id) : new Partitions();
            if (item == null)
            {
                string title = LocaleManager._("Partition not found");
                string notFoundMessage = LocaleManager._("Record with the specified ID was not found.");
                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, 0, RenderMessage(title, notFoundMessage, false)));
                return;
            }

            bool isNew = item.id == 0;
            // The prefix and active flag are captured before the form is applied, so the check
            // after saving can compare old and new values.
            string oldPrefix = (item.prefix_url ?? string.Empty).Trim();
            bool oldActive = item.active;
            ApplyPartitionForm(item, form);

            string validationError = ValidatePartition(settings, item);
            if (!string.IsNullOrEmpty(validationError))
            {
                string title = LocaleManager._("Partition not saved");
                // Passing item as the current item keeps the user's unsaved input in the returned
                // form instead of showing the stored record.
                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, item.id, RenderMessage(title, validationError, false), item));
                return;
            }

            string storageValidationError = ValidateStorageSettings(settings);
            if (!string.IsNullOrEmpty(storageValidationError))
            {
                string title = LocaleManager._("Partition not saved");
                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, item.id, RenderMessage(title, storageValidationError, false), item));
                return;
            }

            string folderMessage = string.Empty;
            try
            {
                // Folder creation goes through the configured storage. Its message is appended to
                // the success text after the database write.
                folderMessage = EnsurePartitionFolders(settings, item);
            }
            catch (Exception folderError)
            {
                logger.Error(folderError, "Exchange folder check/create error");
                string title = LocaleManager._("Partition not saved");
                string details = LocaleManager._("Folders not created") + Environment.NewLine + folderError.Message;
                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, item.id, RenderMessage(title, details, false), item));
                return;
            }

            try
            {
                using (DbConnection connection = ConnectionUtils.GetConnection(settings))
                {
                    connection.Open();
                    item.PrepareSave();

                    if (item.id == 0)
                    {
                        // Insert returns the new key, which is stored back so the reply selects
                        // the newly created row.
                        item.id = connection.Insert(item);
                    }
                    else
                    {
                        connection.Update(item);
                    }
                }

                string newPrefix = (item.prefix_url ?? string.Empty).Trim();
                // The running partition list is reloaded only when a partition is added, its
                // active flag flips, or its prefix changes beyond letter case. Example: 'Shop' to
                // 'shop' triggers no reload, while 'shop' to 'store' does.
                if (isNew || oldActive != item.active || !string.Equals(oldPrefix, newPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    TryReloadPartitions();
                }

                string details = LocaleManager._("Partition successfully saved.");
                if (!string.IsNullOrWhiteSpace(folderMessage))
                {
                    details += Environment.NewLine + folderMessage;
                }

                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, item.id, RenderMessage(LocaleManager._("Saved"), details, true)));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Partition save error");
                string title = LocaleManager._("Save error");
                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, item.id, RenderMessage(title, LocaleManager._(ex.Message), false), item));
            }
        }

        /// <summary>
        /// Deletes a saved partition and the rows linked to it through the 'part' column, then
        /// reloads the running partition list. The name is read first for the message and falls
        /// back to the id text if the record is already gone. The reply selects id 0, so the form
        /// returns to an empty new partition.
        /// </summary>
        private static void DeletePartition(HttpContext context)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            AppSettings settings = LoadSettings();
            Dictionary<string, string> form = ReadForm(context);
            long id = ParseLong(GetFormValue(form, "id"), 0);
            if (id <= 0)
            {
                string title = LocaleManager._("Deletion failed");
                string notSavedMessage = LocaleManager._("Please save the partition in the database first.");
                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, 0, RenderMessage(title, notSavedMessage, false)));
                return;
            }

            try
            {
                Partitions? partition = LoadPartition(settings, id);
                string partitionName = partition != null ? partition.name : id.ToString();
                ClearOrDeletePartition(settings, id, true);

                string folderMessage = string.Empty;
                TryReloadPartitions();
                string removedMessage = LocaleManager._("Partition removed from the database.");
                string deletionTitle = LocaleManager._("Deletion complete");
                string successDetails = removedMessage + " '" + partitionName + "'. " + folderMessage;
                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, 0, RenderMessage(deletionTitle, successDetails, true)));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Partition delete error");
                string title = LocaleManager._("Deletion error");
                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, id, RenderMessage(title, LocaleManager._(ex.Message), false)));
            }
        }

        /// <summary>
        /// Removes the partition's rows from every table with a 'part' column but keeps the
        /// partition record, so the partition stays selected in the reply. Unlike saving or
        /// deleting, it does not reload the running partition list.
        /// </summary>
        private static void ClearPartitionData(HttpContext context)
        {
            if (!EnsureAuthorized(context))
            {
                return;
            }

            AppSettings settings = LoadSettings();
            Dictionary<string, string> form = ReadForm(context);
            long id = ParseLong(GetFormValue(form, "id"), 0);
            string title = string.Empty;
            string detailsCore = string.Empty;
            if (id <= 0)
            {
                title = LocaleManager._("Clear failed");
                detailsCore = LocaleManager._("Please save the partition in the database first.");
                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, 0, RenderMessage(title, detailsCore, false)));
                return;
            }

            try
            {
                string partitionName = GetPartitionName(settings, id);
                ClearOrDeletePartition(settings, id, false);

                title = LocaleManager._("Clear complete");
                detailsCore = LocaleManager._("Partition data removed from working tables.");
                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, id, RenderMessage(title, detailsCore + " " + partitionName, true)));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Partition clear error");
                title = LocaleManager._("Clear error");
                WriteHtml(context, 200, BuildPartitionsOobResponse(settings, id, RenderMessage(title, LocaleManager._(ex.Message), false)));
            }
        }

        /// <summary>
        /// Uses INFORMATION_SCHEMA to find every table in the configured database with a column
        /// named 'part', and deletes the rows whose part equals partId. With ifDelete set, it then
        /// removes the partitions row as well. Quoting depends on the dialect: brackets for MSSQL,
        /// backticks with TABLE_SCHEMA for MySQL, and double quotes for PostgreSQL.
        /// </summary>
        private static void ClearOrDeletePartition(AppSettings settings, long partId, bool ifDelete)
        {
            using (DbConnection db = ConnectionUtils.GetConnection(settings))
            {
                db.Open();

                string strSql;
                string tblCatalog = "TABLE_CATALOG";
                string tblPrefix = "[";
                string tblSuffix = "]";

                if (ConnectionUtils.IsMySql(settings))
                {
                    tblCatalog = "TABLE_SCHEMA";
                    tblPrefix = "`";
                    tblSuffix = "`";
                }
                else if (ConnectionUtils.IsPostgreSql(settings))
                {
                    tblCatalog = "TABLE_CATALOG";
                    tblPrefix = "\"";
                    tblSuffix = "\"";
                }

                strSql = @"SELECT TABLE_NAME 
                            FROM INFORMATION_SCHEMA.COLUMNS 
                            WHERE COLUMN_NAME = 'part' AND 
                            " + tblCatalog + " = @dbName";

                // The catalog holds the name as the database was created, quoted with its case, so
                // every dialect uses the name as configured.
                var tablesWithPartitionId = db.Query<string>(
                    strSql,
                    new { dbName = settings.baseSQL }).ToList();

                foreach (var tableStr in tablesWithPartitionId)
                {
                    // A table name cannot be passed as a parameter, so it is wrapped in the
                    // dialect's quotes with any closing quote inside it doubled; for MSSQL, 'a]b'
                    // becomes '[a]]b]'. The partition id is still passed as a parameter.
                    string table = tblPrefix + tableStr.Replace(tblSuffix, tblSuffix + tblSuffix) + tblSuffix;
                    db.Execute($"DELETE FROM {table} WHERE part = @part_id", new { part_id = partId });
                }

                // The partitions row is removed only after the rows that refer to it have been
                // deleted.
                if (ifDelete)
                {
                    db.Execute("DELETE FROM partitions WHERE id = @id", new { id = partId });
                }
            }
        }

        /// <summary>
        /// Copies the posted fields into the partition. Checkboxes are set from whether their key
        /// is present, since browsers leave unchecked boxes out of the form. Name and prefix are
        /// always overwritten. Exchange folder, minimum version and currency keep their old values
        /// when the field is absent, and arch_depth keeps its value when the input is not a valid
        /// integer.
        /// </summary>
        private static void ApplyPartitionForm(Partitions item, Dictionary<string, string> form)
        {
            item.name = (GetFormValue(form, "name") ?? string.Empty).Trim();
            item.prefix_url = (GetFormValue(form, "prefix_url") ?? string.Empty).Trim();
            item.active = form.ContainsKey("active");
            item.exchange_folder_name = GetPreservedValue(form, "exchange_folder_name", item.exchange_folder_name).Trim();
            item.min_vers = GetPreservedValue(form, "min_vers", item.min_vers);
            item.app_currency = GetPreservedValue(form, "app_currency", item.app_currency);
            item.arch_depth = ParseInt(GetFormValue(form, "arch_depth"), item.arch_depth);
            item.visit_auto_gps = form.ContainsKey("visit_auto_gps");
            item.visit_bloc_wo_gps = form.ContainsKey("visit_bloc_wo_gps");
            item.check_coordinate = form.ContainsKey("check_coordinate");
            item.use_discount = form.ContainsKey("use_discount");
        }

        /// <summary>
        /// Connects to the configured storage and creates the partition's root, import and export
        /// folders in that order. Exceptions propagate to SavePartition, which turns them into a
        /// 'Folders not created' reply.
        /// </summary>
        private static string EnsurePartitionFolders(AppSettings settings, Partitions item)
        {
            string partitionRoot = Utils.GetPartitionExchangePath(settings, item);
            string importPath = Utils.GetPartitionImportPath(settings, item);
            string exportPath = Utils.GetPartitionExportPath(settings, item);

            using (IFileStorage storage = StorageFactory.Create(settings))
            {
                storage.Connect();
                storage.CreateDirectory(partitionRoot);
                storage.CreateDirectory(importPath);
                storage.CreateDirectory(exportPath);
                storage.Disconnect();
            }

            logger.Info("Exchange folders checked/created for partition '{0}'", item.name);
            return LocaleManager._("Exchange folders created.") + Environment.NewLine +
                   LocaleManager._("Import folder:") + " " + importPath + Environment.NewLine +
                   LocaleManager._("Export folder:") + " " + exportPath;
        }

        /// <summary>
        /// Returns true for a signed-in admin. Otherwise it writes the reply itself and returns
        /// false, so callers must stop at once. htmx requests get a 401 with an HX-Redirect header
        /// naming /admin and a message fragment; plain requests get a 302 to /admin.
        /// </summary>
        private static bool EnsureAuthorized(HttpContext context)
        {
            if (AdminSessionStore.IsAuthorized(context))
            {
                return true;
            }

            if (IsHtmxRequest(context))
            {
                context.Response.StatusCode = 401;
                context.Response.Headers.Location = "/admin";
                context.Response.Headers["HX-Redirect"] = "/admin";
                string title = LocaleManager._("Access Denied");
                string details = LocaleManager._("Re-login required.");
                WriteHtml(context, 401, RenderMessage(title, details, false));
                return false;
            }

            Redirect(context, "/admin");
            return false;
        }

        private static bool IsAuthRequired()
        {
            return true;
        }

        private static string ReadAdminPassword()
        {
            try
            {
                if (!File.Exists(GetSettingsFilePath()))
                {
                    return string.Empty;
                }

                return LoadSettings().adminPassword ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Checks a plain password against a stored value in the PBKDF2 form
        /// 'pbkdf2$iterations$base64 salt$base64 hash'. The password is derived again with the
        /// stored salt and iteration count, SHA-256 and the stored hash's length, then compared in
        /// constant time. Malformed stored values return false instead of throwing.
        /// </summary>
        private static bool VerifyAdminPassword(string password, string storedHash)
        {
            // An empty stored value matches only an empty or whitespace password.
            if (string.IsNullOrWhiteSpace(storedHash))
            {
                return string.IsNullOrWhiteSpace(password);
            }

            // A value without the prefix is compared with GetLegacyPasswordHash's hex digest,
            // ignoring case.
            if (!storedHash.StartsWith(PasswordHashPrefix, StringComparison.Ordinal))
            {
                return string.Equals(GetLegacyPasswordHash(password), storedHash, StringComparison.OrdinalIgnoreCase);
            }

            // Splitting 'pbkdf2$100000$salt$hash' on '$' gives four parts: the marker, the
            // iteration count, the salt and the hash. Any other part count, or an iteration count
            // that is not a positive integer, fails.
            string[] parts = storedHash.Split('$');
            if (parts.Length != 4 || !int.TryParse(parts[1], out int iterations) || iterations <= 0)
            {
                return false;
            }

            try
            {
                byte[] salt = Convert.FromBase64String(parts[2]);
                byte[] expected = Convert.FromBase64String(parts[3]);
                if (expected.Length == 0)
                {
                    return false;
                }

                byte[] actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? string.Empty), salt, iterations, HashAlgorithmName.SHA256, expected.Length);
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
            catch (FormatException)
            {
                // Invalid base64 in either the salt or the hash ends up here and counts as a
                // mismatch.
                return false;
            }
        }

        /// <summary>
        /// Builds the stored form that VerifyAdminPassword reads, from a fresh 16-byte random salt
        /// and a 32-byte SHA-256 PBKDF2 key. The result is 'pbkdf2$100000$', then 24 base64
        /// characters of salt, '$' and 44 base64 characters of hash. The random salt makes two
        /// hashes of the same password differ.
        /// </summary>
        private static string GetAdminPasswordHash(string password)
        {
            password = password ?? string.Empty;
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, PasswordHashIterations, HashAlgorithmName.SHA256, 32);
            return PasswordHashPrefix + PasswordHashIterations.ToString() + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Returns the MD5 digest as 32 uppercase hex characters, with the dashes from
        /// BitConverter's output removed.
        /// </summary>
        private static string GetLegacyPasswordHash(string password)
        {
            password = password ?? string.Empty;
            using (MD5 provider = MD5.Create())
            {
                byte[] hash = provider.ComputeHash(Encoding.UTF8.GetBytes(password));
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }


        /// <summary>
        /// Reads the settings from the application directory on every call. Each caller gets its
        /// own object, so changes last only if SaveSettings is called.
        /// </summary>
        private static AppSettings LoadSettings()
        {
            return new AppSettings(AppContext.BaseDirectory);
        }

        /// <summary>
        /// Copies the database fields from the form onto a fresh settings copy, using the stored
        /// values for missing or unparsable fields. Windows authentication can be on only for MSSQL
        /// (dbType 0). When it is on, user and password stay as stored and the form's values are
        /// ignored.
        /// </summary>
        private static AppSettings ApplyDatabaseForm(AppSettings current, Dictionary<string, string> form)
        {
            AppSettings settings = LoadSettings();
            settings.dbType = ParseInt(GetFormValue(form, "dbType"), current.dbType);
            settings.serverSQL = GetPreservedValue(form, "serverSQL", current.serverSQL);
            settings.portSQL = ParseInt(GetFormValue(form, "portSQL"), current.portSQL);
            settings.baseSQL = GetPreservedValue(form, "baseSQL", current.baseSQL);

            bool isMsSql = settings.dbType == 0;
            bool isWindowsAuth = isMsSql && form.ContainsKey("WindowsAuthentication");
            settings.WindowsAuthentication = isWindowsAuth;

            if (isMsSql && isWindowsAuth)
            {
                settings.userSQL = current.userSQL;
                settings.passwordSQL = current.passwordSQL;
            }
            else
            {
                settings.userSQL = GetPreservedValue(form, "userSQL", current.userSQL);
                // The settings page never fills the password box, so an empty password field means
                // keep the stored password rather than clear it.
                string formPassword = GetFormValue(form, "passwordSQL");
                settings.passwordSQL = string.IsNullOrEmpty(formPassword) ? current.passwordSQL : formPassword;
            }

            return settings;
        }

        private static AppSettings ApplyServiceForm(AppSettings current, Dictionary<string, string> form)
        {
            AppSettings settings = LoadSettings();
            settings.portHttp = ParseInt(GetFormValue(form, "portHttp"), current.portHttp);
            settings.serviceAddress = NormalizeServiceAddress(GetPreservedValue(form, "serviceAddress", current.serviceAddress));
            settings.IntImport = ParseInt(GetFormValue(form, "IntImport"), current.IntImport);
            settings.IntExport = ParseInt(GetFormValue(form, "IntExport"), current.IntExport);
            settings.TimeOutClient = ParseInt(GetFormValue(form, "TimeOutClient"), current.TimeOutClient);
            settings.CountThreadImport = ParseInt(GetFormValue(form, "CountThreadImport"), current.CountThreadImport);
            return settings;
        }

        private static AppSettings ApplyStorageForm(AppSettings current, Dictionary<string, string> form)
        {
            AppSettings settings = LoadSettings();
            settings.exchangeMode = ParseInt(GetFormValue(form, "exchangeMode"), current.exchangeMode);
            // Any exchange mode other than 0 (local folder) or 1 (FTP) is forced to 0.
            if (settings.exchangeMode != 0 &&
                settings.exchangeMode != 1)
            {
                settings.exchangeMode = 0;
            }

            settings.localExchangeRoot = GetPreservedValue(form, "localExchangeRoot", current.localExchangeRoot).Trim();
            settings.serverFtp = GetPreservedValue(form, "serverFtp", current.serverFtp);
            // The SSL checkbox is read by presence, so an absent key turns SSL off.
            settings.useSslFtp = form.ContainsKey("useSslFtp");
            settings.portFtp = ParseInt(GetFormValue(form, "portFtp"), current.portFtp);
            settings.userFtp = GetPreservedValue(form, "userFtp", current.userFtp);
            string passFtp = GetFormValue(form, "passFtp");
            // As with the database password, an empty FTP password keeps the stored one.
            settings.passFtp = string.IsNullOrEmpty(passFtp) ? current.passFtp : passFtp;
            return settings;
        }

        /// <summary>
        /// Applies the admin login and an optional password change, reporting the first problem
        /// through validationError. The password changes only when a new or repeat value is typed.
        /// The current password must then be given and match the stored value, and the two new
        /// values must be equal before the new one is hashed.
        /// </summary>
        private static AppSettings ApplyAdminForm(AppSettings current, Dictionary<string, string> form, out string validationError)
        {
            AppSettings settings = LoadSettings();
            settings.adminLogin = GetPreservedValue(form, "adminLogin", current.adminLogin).Trim();
            validationError = string.Empty;

            if (string.IsNullOrWhiteSpace(settings.adminLogin))
            {
                validationError = LocaleManager._("Admin login is required.");
                return settings;
            }

            string currentPassword = GetFormValue(form, "currentAdminPassword");
            string newPassword = GetFormValue(form, "newAdminPassword");
            string repeatPassword = GetFormValue(form, "repeatAdminPassword");
            // When both new-password fields are empty, only the login is saved and the
            // current-password field is ignored.
            bool changePassword = newPassword.Length > 0 || repeatPassword.Length > 0;

            if (!changePassword)
            {
                return settings;
            }

            if (currentPassword.Length == 0)
            {
                validationError = LocaleManager._("Current admin password is required.");
                return settings;
            }

            if (newPassword.Length == 0)
            {
                validationError = LocaleManager._("New admin password is required.");
                return settings;
            }

            if (repeatPassword.Length == 0)
            {
                validationError = LocaleManager._("Repeat the new admin password.");
                return settings;
            }

            if (!VerifyAdminPassword(currentPassword, current.adminPassword))
            {
                validationError = LocaleManager._("Current admin password is invalid.");
                return settings;
            }

            if (!string.Equals(newPassword, repeatPassword, StringComparison.Ordinal))
            {
                validationError = LocaleManager._("New admin passwords do not match.");
                return settings;
            }

            settings.adminPassword = GetAdminPasswordHash(newPassword);
            return settings;
        }


        /// <summary>
        /// Returns the first rule that fails as a translated message, or an empty string when all
        /// pass. Callers treat any non-empty result as a refusal, and the other Validate methods
        /// follow the same contract.
        /// </summary>
        private static string ValidateServiceSettings(AppSettings settings)
        {
            if (string.IsNullOrWhiteSpace(settings.serviceAddress))
            {
                return LocaleManager._("Service address is required.");
            }

            if (!IsValidServiceAddress(settings.serviceAddress))
            {
                return LocaleManager._("Service address must not include protocol, port or path.");
            }

            // Ports must lie in 1..65535, so 0 and 70000 are both refused.
            if (settings.portHttp <= 0 || settings.portHttp > 65535)
            {
                return LocaleManager._("HTTP port must be between 1 and 65535.");
            }

            if (settings.IntImport <= 0)
            {
                return LocaleManager._("Import interval must be greater than zero.");
            }

            if (settings.IntExport <= 0)
            {
                return LocaleManager._("Export interval must be greater than zero.");
            }

            if (settings.TimeOutClient <= 0)
            {
                return LocaleManager._("Client timeout must be greater than zero.");
            }

            if (settings.CountThreadImport <= 0)
            {
                return LocaleManager._("Number of import threads must be greater than zero.");
            }

            return string.Empty;
        }

        private static string ValidateDatabaseSettings(AppSettings settings)
        {
            if (string.IsNullOrWhiteSpace(settings.serverSQL))
            {
                return LocaleManager._("'Server' field is required.");
            }

            if (string.IsNullOrWhiteSpace(settings.baseSQL))
            {
                return LocaleManager._("'Database' field is required.");
            }

            // dbType 0 (MSSQL) needs no port, but the other types do. Credentials are required for
            // every type except MSSQL with Windows authentication.
            if (settings.dbType != 0 && settings.portSQL <= 0)
            {
                return LocaleManager._("Port is required for PostgreSQL and MySQL.");
            }

            if (settings.dbType == 0 && !settings.WindowsAuthentication)
            {
                if (string.IsNullOrWhiteSpace(settings.userSQL))
                {
                    return LocaleManager._("Provide user for MSSQL without Windows Authentication.");
                }

                if (string.IsNullOrWhiteSpace(settings.passwordSQL))
                {
                    return LocaleManager._("Provide password for MSSQL without Windows Authentication.");
                }
            }

            if (settings.dbType != 0)
            {
                if (string.IsNullOrWhiteSpace(settings.userSQL))
                {
                    return LocaleManager._("Provide DB user.");
                }

                if (string.IsNullOrWhiteSpace(settings.passwordSQL))
                {
                    return LocaleManager._("Provide DB password.");
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Local mode requires an absolute path to a folder that already exists on this machine.
        /// FTP mode requires a server, a port in 1..65535, a user and a password. Any other mode is
        /// refused.
        /// </summary>
        private static string ValidateStorageSettings(AppSettings settings)
        {
            if (settings.exchangeMode == 0)
            {
                if (string.IsNullOrWhiteSpace(settings.localExchangeRoot))
                {
                    return LocaleManager._("Local exchange root folder is required.");
                }

                if (!IsFullLocalPath(settings.localExchangeRoot))
                {
                    return LocaleManager._("Local exchange root folder must be a full path.");
                }

                if (!Directory.Exists(settings.localExchangeRoot))
                {
                    return LocaleManager._("Local exchange root folder does not exist.");
                }

                return string.Empty;
            }

            if (settings.exchangeMode != 1)
            {
                return LocaleManager._("Invalid exchange mode.");
            }

            if (string.IsNullOrWhiteSpace(settings.serverFtp))
            {
                return LocaleManager._("FTP server is required.");
            }

            if (settings.portFtp <= 0 || settings.portFtp > 65535)
            {
                return LocaleManager._("FTP port is invalid.");
            }

            if (string.IsNullOrWhiteSpace(settings.userFtp))
            {
                return LocaleManager._("Provide FTP user.");
            }

            if (string.IsNullOrWhiteSpace(settings.passFtp))
            {
                return LocaleManager._("Provide FTP password.");
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks the required fields, a single-segment folder name and a prefix without '/'. It
        /// then loads every partition from the database to ensure the prefix is unique, ignoring
        /// case and surrounding spaces. The record being edited is skipped by id so it does not
        /// collide with itself.
        /// </summary>
        private static string ValidatePartition(AppSettings settings, Partitions item)
        {
            if (string.IsNullOrWhiteSpace(item.name))
            {
                return LocaleManager._("'Partition name' field is required.");
            }

            if (string.IsNullOrWhiteSpace(item.prefix_url))
            {
                return LocaleManager._("'URL Prefix' field is required.");
            }

            if (string.IsNullOrWhiteSpace(item.exchange_folder_name))
            {
                return LocaleManager._("'Exchange folder name' field is required.");
            }

            if (!IsValidExchangeFolderName(item.exchange_folder_name))
            {
                return LocaleManager._("Exchange folder name must be a single folder name without path separators.");
            }

            string prefixUrl = item.prefix_url.Trim();
            if (prefixUrl.Contains("/"))
            {
                return LocaleManager._("URL Prefix must not contain the '/' character.");
            }

            foreach (Partitions existing in LoadPartitions(settings))
            {
                if (existing.id == item.id)
                {
                    continue;
                }

                if (string.Equals((existing.prefix_url ?? string.Empty).Trim(), prefixUrl, StringComparison.OrdinalIgnoreCase))
                {
                    return LocaleManager._("URL Prefix must be unique.");
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Fills settings.htm in two passes: field values and section visibility first, then the
        /// MSSQL-specific rows. Some placeholders exist in two spellings, '{{name}}' and
        /// '{{name=""}}', and both are replaced. Password placeholders always become empty, so
        /// stored passwords never reach the page; this is why the Apply methods treat an empty
        /// password as unchanged.
        /// </summary>
        private static string RenderSettingsPage(
            AppSettings settings,
            string? saveMessageHtml,
            string? dbMessageHtml,
            string? ftpMessageHtml)
        {
            string template = LoadTemplate("settings.htm");
            string fileHtml = template
                .Replace("{{dbTypeOptions}}", BuildDbTypeOptions(settings.dbType))
                .Replace("{{menuHtml}}", BuildMenuHtml("/admin"))
                .Replace("{{adminLogin}}", HtmlAttribute(settings.adminLogin))
                .Replace("{{saveMessageHtml}}", saveMessageHtml ?? string.Empty)
                .Replace("{{dbMessageHtml}}", dbMessageHtml ?? string.Empty)
                .Replace("{{ftpMessageHtml}}", ftpMessageHtml ?? string.Empty)
                .Replace("{{dbTypeOptions}}", BuildDbTypeOptions(settings.dbType))
                .Replace("{{portHttp}}", Html(settings.portHttp.ToString()))
                .Replace("{{serviceAddress}}", HtmlAttribute(settings.serviceAddress))
                .Replace("{{serverSQL}}", Html(settings.serverSQL))
                .Replace("{{portSQL}}", Html(settings.portSQL.ToString()))
                .Replace("{{baseSQL}}", Html(settings.baseSQL))
                .Replace("{{windowsAuthChecked=\"\"}}", settings.WindowsAuthentication ? "checked" : string.Empty)
                .Replace("{{windowsAuthChecked}}", settings.WindowsAuthentication ? "checked" : string.Empty)
                .Replace("{{userSQL}}", Html(settings.userSQL))
                .Replace("{{passwordSQL}}", string.Empty)
                .Replace("{{intImport}}", Html(settings.IntImport.ToString()))
                .Replace("{{countThreadImport}}", Html(settings.CountThreadImport.ToString()))
                .Replace("{{intExport}}", Html(settings.IntExport.ToString()))
                .Replace("{{timeOutClient}}", Html(settings.TimeOutClient.ToString()))
                .Replace("{{exchangeModeOptions}}", BuildExchangeModeOptions(settings.exchangeMode))
                .Replace("{{localExchangeRoot}}", HtmlAttribute(settings.localExchangeRoot))
                .Replace("{{localExchangeStyle}}", settings.exchangeMode == 0 ? string.Empty : "display:none;")
                .Replace("{{ftpExchangeStyle}}", settings.exchangeMode == 1 ? string.Empty : "display:none;")
                .Replace("{{serverFtp}}", Html(settings.serverFtp))
                .Replace("{{portFtp}}", Html(settings.portFtp.ToString()))
                .Replace("{{userFtp}}", Html(settings.userFtp))
                .Replace("{{passFtp}}", string.Empty)
                .Replace("{{useSslFtpChecked=\"\"}}", settings.useSslFtp ? "checked" : string.Empty)
                .Replace("{{useSslFtpChecked}}", settings.useSslFtp ? "checked" : string.Empty)
                ;

            // For MSSQL the port row is hidden and the Windows authentication row is shown. With
            // Windows authentication on, the user and password inputs are disabled.
            bool isMsSql = settings.dbType == 0;
            bool isWindowsAuth = isMsSql && settings.WindowsAuthentication;
            string rendered = fileHtml
                .Replace("{{portSqlRowStyle}}", isMsSql ? "display:none;" : string.Empty)
                .Replace("{{windowsAuthRowStyle}}", isMsSql ? string.Empty : "display:none;")
                .Replace("{{userDisabled=\"\"}}", isWindowsAuth ? "disabled" : string.Empty)
                .Replace("{{userDisabled}}", isWindowsAuth ? "disabled" : string.Empty)
                .Replace("{{passwordDisabled=\"\"}}", isWindowsAuth ? "disabled" : string.Empty)
                .Replace("{{passwordDisabled}}", isWindowsAuth ? "disabled" : string.Empty);

            return TranslateHtml(rendered);
        }

        /// <summary>
        /// If selectedId matches no row, the form part of the page shows an empty new-partition
        /// form.
        /// </summary>
        private static string RenderPartitionsPage(List<Partitions> items, long selectedId, string? messageHtml, AppSettings settings)
        {
            string template = LoadTemplate("partitions.htm");
            Partitions selectedItem = FindPartition(items, selectedId) ?? new Partitions();

            return TranslateHtml(template
                .Replace("{{menuHtml}}", BuildMenuHtml("/admin/partitions"))
                .Replace("{{partitionMessageHtml}}", messageHtml ?? string.Empty)
                .Replace("{{partitionsListHtml}}", RenderPartitionsList(items, selectedItem.id))
                .Replace("{{partitionFormHtml}}", RenderPartitionForm(selectedItem, settings)));
        }

        /// <summary>
        /// Overload for replies where the form should show the stored record rather than unsaved
        /// input.
        /// </summary>
        private static string BuildPartitionsOobResponse(
            AppSettings settings,
            long selectedId,
            string? messageHtml)
        {
            return BuildPartitionsOobResponse(settings, selectedId, messageHtml, null);
        }

        /// <summary>
        /// Builds three htmx out-of-band fragments that target the elements with ids
        /// partitionMessage, partitionsList and partitionForm. Partitions are re-read from the
        /// database so the list reflects the change just made. The form shows currentItem if given,
        /// otherwise the stored record with selectedId, otherwise an empty new partition.
        /// </summary>
        private static string BuildPartitionsOobResponse(
            AppSettings settings,
            long selectedId,
            string? messageHtml,
            Partitions? currentItem)
        {
            List<Partitions> items = LoadPartitions(settings);
            Partitions selectedItem = currentItem ?? FindPartition(items, selectedId) ?? new Partitions();
            var sb = new StringBuilder();

            sb.Append(RenderOobSwap("partitionMessage", messageHtml ?? string.Empty));
            sb.Append(RenderOobSwap("partitionsList", RenderPartitionsList(items, selectedItem.id)));
            sb.Append(RenderOobSwap("partitionForm", RenderPartitionForm(selectedItem, settings)));
            return sb.ToString();
        }

        /// <summary>
        /// hx-swap-oob with innerHTML makes htmx replace the content of the page element with the
        /// same id and leave the element itself in place.
        /// </summary>
        private static string RenderOobSwap(string elementId, string html)
        {
            var sb = new StringBuilder();
            sb.Append("<div id=\"");
            sb.Append(HtmlAttribute(elementId));
            sb.Append("\" hx-swap-oob=\"innerHTML\">");
            sb.Append(html ?? string.Empty);
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// With no partitions, the empty-state paragraph is shown and the table hidden. Otherwise
        /// the empty state is blank and the table holds one row per partition.
        /// </summary>
        private static string RenderPartitionsList(List<Partitions> items, long selectedId)
        {
            var sb = new StringBuilder();
            foreach (Partitions item in items)
            {
                sb.Append(RenderPartitionRow(item, item.id == selectedId));
            }

            string emptyTemplate = LocaleManager._("No partitions yet.");

            return RenderTemplate("partials/partitions-list.htm", new Dictionary<string, string>
            {
                { "{{emptyStateHtml}}", items.Count == 0 ? "<p class=\"muted\">" + emptyTemplate + "</p>" : string.Empty },
                { "{{tableStyle}}", items.Count == 0 ? "display:none;" : string.Empty },
                { "{{partitionRowsHtml}}", sb.ToString() }
            });

        }

        /// <summary>
        /// Only the row whose id matches the selected id gets the 'selected-row' class.
        /// </summary>
        private static string RenderPartitionRow(Partitions item, bool isSelected)
        {
            string yesText = LocaleManager._("Yes");
            string noText = LocaleManager._("No");

            string selectedRowClass = isSelected ? " class=\"selected-row\"" : string.Empty;
            return RenderTemplate("partials/partitions-row.htm", new Dictionary<string, string>
            {
                { "{{selectedRowClass}}", selectedRowClass },
                { "{{selectedRowClass=\"\"}}", selectedRowClass },
                { "{{id}}", HtmlAttribute(item.id.ToString()) },
                { "{{name}}", Html(item.name) },
                { "{{prefixUrl}}", Html(item.prefix_url) },
                { "{{activeText}}", item.active ? yesText : noText }
            });
        }

        /// <summary>
        /// Fills the partition form partial. Import and export paths appear only when a folder name
        /// is set. The danger and add buttons and the saved hint show only for stored records (id
        /// above 0), while the cancel button and the new-partition hint show only for new ones.
        /// </summary>
        private static string RenderPartitionForm(Partitions item, AppSettings settings)
        {
            string itemName = item.name ?? string.Empty;
            string itemPrefixUrl = item.prefix_url ?? string.Empty;
            string serviceBaseUrl = BuildServiceBaseUrl(settings);
            string connectionAddress = BuildPartitionConnectionAddress(settings, itemPrefixUrl);
            string exchangeFolderName = item.exchange_folder_name ?? string.Empty;
            string actualImportPath = string.IsNullOrWhiteSpace(exchangeFolderName)
                ? string.Empty
                : Utils.GetPartitionImportPath(settings, item);
            string actualExportPath = string.IsNullOrWhiteSpace(exchangeFolderName)
                ? string.Empty
                : Utils.GetPartitionExportPath(settings, item);

            return RenderTemplate("partials/partition-form.htm", new Dictionary<string, string>
            {
                { "{{id}}", HtmlAttribute(item.id.ToString()) },
                { "{{name}}", HtmlAttribute(itemName) },
                { "{{prefixUrl}}", HtmlAttribute(itemPrefixUrl) },
                { "{{serviceBaseUrl}}", HtmlAttribute(serviceBaseUrl) },
                { "{{connectionAddress}}", Html(connectionAddress) },
                { "{{lastUpdate}}", HtmlAttribute(string.IsNullOrWhiteSpace(item.last_update_string) ? string.Empty : item.last_update_string) },
                { "{{activeChecked}}", item.active ? "checked" : string.Empty },
                { "{{exchangeFolderName}}", HtmlAttribute(exchangeFolderName) },
                { "{{exchangeMode}}", HtmlAttribute(settings.exchangeMode.ToString()) },
                { "{{localExchangeRoot}}", HtmlAttribute(settings.localExchangeRoot ?? string.Empty) },
                { "{{defaultImportFolder}}", HtmlAttribute("Import") },
                { "{{defaultExportFolder}}", HtmlAttribute("Export") },
                { "{{minVers}}", HtmlAttribute(item.min_vers ?? string.Empty) },
                { "{{archDepth}}", HtmlAttribute(item.arch_depth.ToString()) },
                { "{{appCurrency}}", HtmlAttribute(item.app_currency ?? string.Empty) },
                { "{{dangerButtonsStyle}}", item.id > 0 ? string.Empty : "display:none;" },
                { "{{addButtonStyle}}", item.id > 0 ? string.Empty : "display:none;" },
                { "{{cancelButtonStyle}}", item.id > 0 ? "display:none;" : string.Empty },
                { "{{activeChecked=\"\"}}", item.active ? "checked" : string.Empty },
                { "{{visitAutoGpsChecked=\"\"}}", item.visit_auto_gps ? "checked" : string.Empty },
                { "{{visitBlocWoGpsChecked=\"\"}}", item.visit_bloc_wo_gps ? "checked" : string.Empty },
                { "{{checkCoordinateChecked=\"\"}}", item.check_coordinate ? "checked" : string.Empty },
                { "{{useDiscountChecked=\"\"}}", item.use_discount ? "checked" : string.Empty },
                { "{{visitAutoGpsChecked}}", item.visit_auto_gps ? "checked" : string.Empty },
                { "{{visitBlocWoGpsChecked}}", item.visit_bloc_wo_gps ? "checked" : string.Empty },
                { "{{checkCoordinateChecked}}", item.check_coordinate ? "checked" : string.Empty },
                { "{{useDiscountChecked}}", item.use_discount ? "checked" : string.Empty },
                { "{{actualImportPath}}", Html(actualImportPath) },
                { "{{actualExportPath}}", Html(actualExportPath) },
                { "{{savedPartitionHintStyle}}", item.id > 0 ? string.Empty : "display:none;" },
                { "{{newPartitionHintStyle}}", item.id > 0 ? "display:none;" : string.Empty }

            });
        }

        /// <summary>
        /// Marks the menu link matching activePath with aria-current="page". Any other path marks
        /// no link.
        /// </summary>
        private static string BuildMenuHtml(string activePath)
        {
            string template = LoadTemplate("partials/menu.htm");
            string homeAttr = activePath == "/admin" ? "aria-current=\"page\"" : string.Empty;
            string partsAttr = activePath == "/admin/partitions" ? "aria-current=\"page\"" : string.Empty;
            string logsAttr = activePath == "/admin/logs" ? "aria-current=\"page\"" : string.Empty;

            return TranslateHtml(template
                .Replace("{{homeAttr=\"\"}}", homeAttr)
                .Replace("{{homeAttr}}", homeAttr)
                .Replace("{{partsAttr=\"\"}}", partsAttr)
                .Replace("{{partsAttr}}", partsAttr)
                .Replace("{{logsAttr=\"\"}}", logsAttr)
                .Replace("{{logsAttr}}", logsAttr));
        }

        /// <summary>
        /// Builds one option per known language with its display name, and preselects the current
        /// language.
        /// </summary>
        private static string BuildLanguageOptionsHtml()
        {
            var sb = new StringBuilder();
            foreach (string code in LocaleManager.Langs.All)
            {
                string selected = string.Equals(LocaleManager.CurrentLanguage, code, StringComparison.OrdinalIgnoreCase)
                    ? " selected"
                    : string.Empty;
                sb.Append("<option value=\"").Append(HtmlAttribute(code)).Append("\"").Append(selected).Append(">");
                sb.Append(Html(LocaleManager.GetLanguageDisplayName(code))).Append("</option>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Templates live in the 'htm' folder under the application directory and are read on every
        /// call. A missing file throws, which Handle turns into a 500.
        /// </summary>
        private static string LoadTemplate(string fileName)
        {
            string templatePath = Path.Combine(Path.Combine(AppContext.BaseDirectory, "htm"), fileName);
            if (!File.Exists(templatePath))
            {
                throw new FileNotFoundException("HTML template not found: " + templatePath);
            }

            return File.ReadAllText(templatePath, Encoding.UTF8);
        }

        /// <summary>
        /// Placeholders are replaced before translation, so the i18n tokens are translated after
        /// the values are in place.
        /// </summary>
        private static string RenderTemplate(string fileName, Dictionary<string, string> values)
        {
            return TranslateHtml(ApplyTemplate(LoadTemplate(fileName), values));
        }

        /// <summary>
        /// Replaces {{htmlLang}} with the current language code, and each '{{i18n:key}}' token with
        /// the HTML-encoded translation of key. Example: '{{i18n:Save}}' is 13 characters long, so
        /// the key is the substring from index 7 of length 13 - 9 = 4, 'Save'. Replace swaps every
        /// copy of a token at once, so each search restarts from the beginning. An unclosed token
        /// ends the loop and stays in the output.
        /// </summary>
        private static string TranslateHtml(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text!;
            }

            text = text.Replace("{{htmlLang}}", HtmlAttribute(LocaleManager.CurrentLanguage));

            for (int start = text.IndexOf("{{i18n:"); start != -1; start = text.IndexOf("{{i18n:"))
            {
                int end = text.IndexOf("}}", start);
                if (end == -1)
                {
                    break;
                }

                string token = text.Substring(start, end - start + 2);
                string key = token.Substring(7, token.Length - 9);
                string replacement = Html(LocaleManager._(key));
                text = text.Replace(token, replacement);
            }

            return text;
        }

        /// <summary>
        /// Each key is replaced throughout the template, in dictionary order, and null values count
        /// as empty.
        /// </summary>
        private static string ApplyTemplate(string template, Dictionary<string, string> values)
        {
            if (values == null || values.Count == 0)
            {
                return template;
            }

            foreach (KeyValuePair<string, string> pair in values)
            {
                template = template.Replace(pair.Key, pair.Value ?? string.Empty);
            }

            return template;
        }

        /// <summary>
        /// Builds the status box used in every reply fragment. A failure adds aria-invalid="true",
        /// title and details are HTML-encoded, and blank details are left out. Details keep their
        /// line breaks because they sit inside a pre element.
        /// </summary>
        private static string RenderMessage(string title, string details, bool success)
        {
            var sb = new StringBuilder();
            sb.Append("<article");
            if (!success)
            {
                sb.Append(" aria-invalid=\"true\"");
            }
            sb.Append(">");
            sb.Append("<strong>");
            sb.Append(Html(title));
            sb.Append("</strong>");
            if (!string.IsNullOrWhiteSpace(details))
            {
                sb.Append("<pre class=\"status-details\">");
                sb.Append(Html(details));
                sb.Append("</pre>");
            }
            sb.Append("</article>");
            return sb.ToString();
        }

        /// <summary>
        /// htmx sends 'HX-Request: true' with its requests. This check decides between fragment
        /// replies and plain responses or redirects.
        /// </summary>
        private static bool IsHtmxRequest(HttpContext context)
        {
            return string.Equals(
                context.Request.Headers["HX-Request"].ToString(),
                "true",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens a new connection on each call and returns all partitions ordered by name.
        /// </summary>
        private static List<Partitions> LoadPartitions(AppSettings settings)
        {
            using (DbConnection db = ConnectionUtils.GetConnection(settings))
            {
                db.Open();
                return db.Query<Partitions>("select * from partitions order by name").ToList();
            }
        }

        private static Partitions LoadPartitionByRequest(AppSettings settings, HttpContext context)
        {
            long requestedId = GetRequestedPartitionId(context);
            if (requestedId <= 0)
            {
                return new Partitions();
            }

            return LoadPartition(settings, requestedId) ?? new Partitions();
        }

        /// <summary>
        /// Dapper.Contrib's Get looks the row up by its key and returns null when none exists.
        /// </summary>
        private static Partitions? LoadPartition(AppSettings settings, long id)
        {
            using (DbConnection db = ConnectionUtils.GetConnection(settings))
            {
                db.Open();
                return db.Get<Partitions>(id);
            }
        }

        private static Partitions? FindPartition(List<Partitions> items, long id)
        {
            foreach (Partitions item in items)
            {
                if (item.id == id)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Example: with ids [5, 9], a request for 9 gives 9, a request for 7 or 0 gives 5, and an
        /// empty list gives 0.
        /// </summary>
        private static long ResolveSelectedPartitionId(List<Partitions> items, long requestedId)
        {
            if (requestedId > 0)
            {
                foreach (Partitions item in items)
                {
                    if (item.id == requestedId)
                    {
                        return requestedId;
                    }
                }
            }

            if (items.Count > 0)
            {
                return items[0].id;
            }

            return 0;
        }

        /// <summary>
        /// A missing or non-numeric id gives 0, which callers treat as no partition.
        /// </summary>
        private static long GetRequestedPartitionId(HttpContext context)
        {
            return ParseLong(context.Request.Query["id"].ToString(), 0);
        }

        private static string GetPartitionName(AppSettings settings, long id)
        {
            Partitions? item = LoadPartition(settings, id);
            if (item != null)
            {
                return item.name;
            }

            return id.ToString();
        }

        /// <summary>
        /// Runs after a partition change has already succeeded. Failures here are only logged, so
        /// they never reach the user or undo the save.
        /// </summary>
        private static void TryReloadPartitions()
        {
            try
            {
                if (ReloadPartitionsAction != null)
                {
                    ReloadPartitionsAction.Invoke();
                }
                else
                {
                    logger.Error("Partition reload handler is not registered.");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Reload partitions error after partition update");
            }
        }

        /// <summary>
        /// Tells an absent field (keep currentValue) apart from a present but empty one (return
        /// empty). Example: with no 'min_vers' key the stored value stays; with 'min_vers=' it
        /// becomes empty.
        /// </summary>
        private static string GetPreservedValue(Dictionary<string, string> form, string key, string currentValue)
        {
            if (form.ContainsKey(key))
            {
                return GetFormValue(form, key);
            }

            return currentValue ?? string.Empty;
        }

        /// <summary>
        /// Unparsable or out-of-range input returns defaultValue, so 'abc' and '99999999999' both
        /// keep the stored number.
        /// </summary>
        private static int ParseInt(string value, int defaultValue)
        {
            int parsed;
            if (int.TryParse(value, out parsed))
            {
                return parsed;
            }

            return defaultValue;
        }

        private static long ParseLong(string value, long defaultValue)
        {
            long parsed;
            if (long.TryParse(value, out parsed))
            {
                return parsed;
            }

            return defaultValue;
        }

        /// <summary>
        /// 1 and 2 name PostgreSQL and MySQL. Every other value, including 0, is shown as MSSQL.
        /// </summary>
        private static string GetDbTypeName(int dbType)
        {
            if (dbType == 1)
            {
                return "PostgreSQL";
            }

            if (dbType == 2)
            {
                return "MySQL";
            }

            return "MSSQL";
        }

        /// <summary>
        /// The option values must match those used by GetDbTypeName and the dbType checks. A
        /// selected value outside 0..2 leaves no option preselected.
        /// </summary>
        private static string BuildDbTypeOptions(int selectedDbType)
        {
            var sb = new StringBuilder();
            sb.Append(BuildDbTypeOption(0, "MSSQL", selectedDbType == 0));
            sb.Append(BuildDbTypeOption(1, "PostgreSQL", selectedDbType == 1));
            sb.Append(BuildDbTypeOption(2, "MySQL", selectedDbType == 2));
            return sb.ToString();
        }

        private static string BuildDbTypeOption(int value, string text, bool selected)
        {
            return "<option value=\"" + value.ToString() + "\"" + (selected ? " selected" : string.Empty) + ">" + Html(text) + "</option>";
        }

        private static string BuildExchangeModeOptions(int selectedExchangeMode)
        {
            var sb = new StringBuilder();
            sb.Append(BuildExchangeModeOption(0, LocaleManager._("Local folder"), selectedExchangeMode == 0));
            sb.Append(BuildExchangeModeOption(1, "FTP", selectedExchangeMode == 1));
            return sb.ToString();
        }

        private static string BuildExchangeModeOption(int value, string text, bool selected)
        {
            return "<option value=\"" + value.ToString() + "\"" + (selected ? " selected" : string.Empty) + ">" + Html(text) + "</option>";
        }

        /// <summary>
        /// Accepts a single plain folder name: not '.' or '..', no slash or backslash, and none of
        /// the running system's invalid file-name characters. The value is trimmed for the check
        /// only.
        /// </summary>
        private static bool IsValidExchangeFolderName(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return false;
            }

            folderName = folderName.Trim();
            if (folderName == "." || folderName == "..")
            {
                return false;
            }

            if (folderName.Contains("/") || folderName.Contains("\\"))
            {
                return false;
            }

            foreach (char ch in Path.GetInvalidFileNameChars())
            {
                if (folderName.IndexOf(ch) >= 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Path.IsPathRooted depends on the running system. The extra checks also accept UNC paths
        /// ('\\server\share') and drive-letter paths ('C:\data' or 'C:/data') where the system does
        /// not treat them as rooted.
        /// </summary>
        private static bool IsFullLocalPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            path = path.Trim();
            if (Path.IsPathRooted(path))
            {
                return true;
            }

            if (path.StartsWith("\\\\"))
            {
                return true;
            }

            if (path.Length >= 3 &&
                char.IsLetter(path[0]) &&
                path[1] == ':' &&
                (path[2] == '\\' || path[2] == '/'))
            {
                return true;
            }

            return false;
        }

        private static string NormalizeServiceAddress(string address)
        {
            address = (address ?? string.Empty).Trim();
            if (address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                address = address.Substring("https://".Length);
            }
            else if (address.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                address = address.Substring("http://".Length);
            }

            return address.Trim().Trim('/').Trim('\\');
        }

        /// <summary>
        /// After normalization, any ':', '/' or '\' left means a port or path was included, so
        /// 'example.com:8080' and 'example.com/api' both fail.
        /// </summary>
        private static bool IsValidServiceAddress(string address)
        {
            address = NormalizeServiceAddress(address);
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }

            if (address.Contains("/") || address.Contains("\\") || address.Contains(":"))
            {
                return false;
            }

            return true;
        }

        private static string BuildServiceBaseUrl(AppSettings settings)
        {
            string address = NormalizeServiceAddress(settings.serviceAddress);
            if (string.IsNullOrWhiteSpace(address) || settings.portHttp <= 0)
            {
                return string.Empty;
            }

            return "https://" + string.Concat(address, ":", settings.portHttp.ToString());
        }

        private static string BuildPartitionConnectionAddress(AppSettings settings, string prefixUrl)
        {
            string baseUrl = BuildServiceBaseUrl(settings);
            prefixUrl = (prefixUrl ?? string.Empty).Trim().Trim('/');
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(prefixUrl))
            {
                return string.Empty;
            }

            return baseUrl + "/" + prefixUrl;
        }

        private static string GetAuthModeText(AppSettings settings)
        {
            if (settings.dbType == 0)
            {
                return settings.WindowsAuthentication ? LocaleManager._("Windows Authentication") : LocaleManager._("Login/Password");
            }

            return LocaleManager._("Login/Password");
        }

        /// <summary>
        /// Parses a URL-encoded request body into a case-insensitive dictionary. The body stream is
        /// read to the end, so it can be parsed only once per request. A repeated key keeps its
        /// last value, and a pair without '=' is stored with an empty value, which still counts as
        /// present for checkbox checks.
        /// </summary>
        private static Dictionary<string, string> ReadForm(HttpContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(body))
            {
                return result;
            }

            string[] pairs = body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in pairs)
            {
                int equalPos = pair.IndexOf('=');
                string rawKey = equalPos >= 0 ? pair.Substring(0, equalPos) : pair;
                string rawValue = equalPos >= 0 ? pair.Substring(equalPos + 1) : string.Empty;

                string key = UrlDecode(rawKey);
                string value = UrlDecode(rawValue);
                result[key] = value;
            }

            return result;
        }

        private static string GetFormValue(Dictionary<string, string> form, string key)
        {
            string value;
            if (form.TryGetValue(key, out value))
            {
                return value ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// '+' is turned into a space before percent-decoding because form encoding writes spaces
        /// as '+'. A literal plus arrives as '%2B' and survives.
        /// </summary>
        private static string UrlDecode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            value = value.Replace("+", " ");
            return Uri.UnescapeDataString(value);
        }

        /// <summary>
        /// Joins the path and the query string; the query string value already starts with '?' when
        /// one is present.
        /// </summary>
        private static string GetRawUrl(HttpContext context)
        {
            string path = context.Request.Path.Value ?? "/";
            return path + context.Request.QueryString.Value;
        }

        private static string GetPath(string rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return "/";
            }

            int pos = rawUrl.IndexOf('?');
            if (pos < 0)
            {
                return rawUrl;
            }

            return rawUrl.Substring(0, pos);
        }

        /// <summary>
        /// Drops one trailing slash, except on the root path, and lower-cases, e.g. '/Admin/'
        /// becomes '/admin'.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "/";
            }

            path = path.Trim();
            if (path.Length > 1 && path.EndsWith("/"))
            {
                path = path.Substring(0, path.Length - 1);
            }

            return path.ToLowerInvariant();
        }

        private static string GetSettingsFilePath()
        {
            return Path.Combine(AppContext.BaseDirectory, "settings.xml");
        }

        /// <summary>
        /// Sets status 302 and the Location header, then writes a small page whose link, labeled in
        /// the current language, points to the same URL for clients that stay on the response.
        /// </summary>
        private static void Redirect(HttpContext context, string url)
        {
            context.Response.StatusCode = 302;
            context.Response.Headers.Location = url;

            string locale = LocaleManager.CurrentLanguage;
            string continueText = LocaleManager._("Continue");
            WriteHtml(context, 302, "<!doctype html><html lang=\"" + HtmlAttribute(locale) + "\"><head><meta charset=\"utf-8\" /><title>" + Html(LocaleManager._("Continue")) + "</title></head><body><p><a href=\"" + HtmlAttribute(url) + "\">" + Html(continueText) + "</a></p></body></html>");
        }

        private static void WriteHtml(HttpContext context, int statusCode, string html)
        {
            WriteText(context, statusCode, html, "text/html; charset=utf-8");
        }

        /// <summary>
        /// The text is encoded to UTF-8 first so that Content-Length is the byte count rather than
        /// the character count. Example: 'é' is one character but two bytes.
        /// </summary>
        private static void WriteText(HttpContext context, int statusCode, string text, string contentType)
        {
            byte[] body = Encoding.UTF8.GetBytes(text ?? string.Empty);
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = contentType;
            context.Response.ContentLength = body.Length;
            context.Response.Body.Write(body, 0, body.Length);
        }

        /// <summary>
        /// Dynamic text is passed through this before it goes into HTML, and null becomes empty.
        /// </summary>
        private static string Html(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        private static string HtmlAttribute(string value)
        {
            return Html(value).Replace("\"", "&quot;");
        }
    }
}
