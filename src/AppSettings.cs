/*
 * Holds every application setting, gives each a default in the constructor, and then overlays the
 * values found in settings.xml in the application directory. LoadSettings reads one child element
 * of the root per setting and keeps the current value when that element is missing or, for numbers
 * and flags, unparsable. When the file does not exist, it writes the defaults out instead.
 * SaveSettings writes all settings back under a root element named main. The admin, SQL and FTP
 * passwords are stored through a reversible byte transform with a fixed key and a marker prefix,
 * and read back through its inverse.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace GarroVia
{
    // Параметры приложения
    // Производит загрузку настроек из файла в объект и обратно из объекта в файл.
    class AppSettings
    {
        /// <summary>
        /// Full path built from the directory passed to the constructor.
        /// </summary>
        private readonly string fileSettings;
        private readonly string nameFileSettings = "settings.xml";

        public string DefaultLanguage { get; set; }

        public string adminLogin { get; set; }

        public string adminPassword { get; set; }

        public int portHttp { get; set; }

        public string serviceAddress { get; set; }

        public bool useHttps { get; set; }

        public string certPath { get; set; }

        public string certPassword { get; set; }

        public int dbType { get; set; }

        public string serverSQL { get; set; }

        public int portSQL { get; set; }

        public string baseSQL { get; set; }

        public bool WindowsAuthentication { get; set; }

        public string userSQL { get; set; }

        public string passwordSQL { get; set; }

        /// <summary>
        /// Interval in seconds between import passes; a value of 0 or less leaves the import timer
        /// off. IntExport works the same way for export.
        /// </summary>
        public int IntImport { get; set; }

        public int IntExport { get; set; }

        public int TimeOutClient { get; set; }

        /// <summary>
        /// Only 0 or 1 survive loading.
        /// </summary>
        public int exchangeMode { get; set; }
        public string localExchangeRoot { get; set; }

        public string serverFtp { get; set; }
        public bool useSslFtp { get; set; }
        public int portFtp { get; set; }
        public string userFtp { get; set; }
        public string passFtp { get; set; }
        /// <summary>
        /// Upper bound on parallel partition imports per pass. It defaults to the processor count
        /// and is read again on every pass.
        /// </summary>
        public int CountThreadImport { get; set; }

        /// <summary>
        /// Defaults must be assigned before LoadSettings, because it uses the current values as
        /// fallbacks and, when the file is missing, saves them.
        /// </summary>
        public AppSettings(string appPath)
        {
            fileSettings = Path.Combine(appPath, nameFileSettings);
            DefaultLanguage = string.Empty;
            adminLogin = "admin";
            adminPassword = "2114B53CEAACC3395F6C694257929BFF";
            portHttp = 8080;
            serviceAddress = "localhost";
            useHttps = true;
            certPath = string.Empty;
            certPassword = string.Empty;
            dbType = 0;
            serverSQL = string.Empty;
            portSQL = 0;
            baseSQL = string.Empty;
            WindowsAuthentication = false;
            userSQL = string.Empty;
            passwordSQL = string.Empty;
            IntImport = 300;
            IntExport = 300;
            TimeOutClient = 5;
            exchangeMode = 0;
            localExchangeRoot = OperatingSystem.IsLinux()
                ? "/srv/galrevio/exchange"
                : string.Empty;
            serverFtp = string.Empty;
            useSslFtp = false;
            portFtp = 21;
            userFtp = string.Empty;
            passFtp = string.Empty;
            CountThreadImport = Environment.ProcessorCount;
            LoadSettings();
        }

        // Загрузка настроек
        public void LoadSettings()
        {
            // A missing file is created from the current defaults, and nothing is read back.
            if (!File.Exists(fileSettings))
            {
                SaveSettings();
                return;
            }

            // XDocument.Load throws on malformed XML. Nothing here catches it, so the exception
            // reaches the caller, including the constructor's caller.
            XElement pars = XDocument.Load(fileSettings).Root;
            if (pars == null)
            {
                return;
            }

            DefaultLanguage = ReadString(pars, DefaultLanguage, "language");
            // Both element names are tried in order and the first one present wins; saving writes
            // only adminLogin.
            adminLogin = ReadString(pars, adminLogin, "adminLogin", "adminUser");
            // Unlike the other settings, the three passwords fall back to an empty string. If the
            // element is absent or decoding fails, the password becomes empty instead of keeping
            // its default; certPassword, by contrast, is stored and read as plain text.
            adminPassword = Decrypt(ReadString(pars, string.Empty, "adminPassword"));
            portHttp = ReadInt(pars, portHttp, "portHttp");
            serviceAddress = ReadString(pars, serviceAddress, "serviceAddress");
            useHttps = ReadBool(pars, useHttps, "useHttps");
            certPath = ReadString(pars, certPath, "certPath");
            certPassword = ReadString(pars, certPassword, "certPassword");

            dbType = ReadInt(pars, dbType, "dbType");
            serverSQL = ReadString(pars, serverSQL, "serverSQL");
            portSQL = ReadInt(pars, portSQL, "portSQL");
            baseSQL = ReadString(pars, baseSQL, "base");
            WindowsAuthentication = ReadBool(pars, WindowsAuthentication, "WindowsAuthentication");
            userSQL = ReadString(pars, userSQL, "user");
            passwordSQL = Decrypt(ReadString(pars, string.Empty, "password"));

            IntImport = ReadInt(pars, IntImport, "IntImport");
            IntExport = ReadInt(pars, IntExport, "IntExport");
            TimeOutClient = ReadInt(pars, TimeOutClient, "TimeOutClient");

            exchangeMode = ReadInt(pars, exchangeMode, "exchangeMode");
            if (exchangeMode != 0 && exchangeMode != 1) // Исправление значения по умолчанию
            {
                // e.g. a stored 2 or -1 loads as 0.
                exchangeMode = 0;
            }
            localExchangeRoot = ReadString(pars, localExchangeRoot, "localExchangeRoot");

            serverFtp = ReadString(pars, serverFtp, "serverFtp");
            useSslFtp = ReadBool(pars, useSslFtp, "useSslFtp");
            portFtp = ReadInt(pars, portFtp, "portFtp");
            userFtp = ReadString(pars, userFtp, "userFtp");
            passFtp = Decrypt(ReadString(pars, string.Empty, "passFtp"));

            CountThreadImport = ReadInt(pars, CountThreadImport, "CountThreadImport");
        }

        // Сохранение настроек
        public void SaveSettings()
        {
            // Rewrites the whole file each time. Null strings are written as empty elements, so
            // they load back as empty strings rather than null; bools and ints are written in
            // forms that bool.TryParse and int.TryParse accept on reload.
            XDocument doc = new XDocument();
            XElement pars = new XElement("main");
            doc.Add(pars);

            pars.Add(new XElement("language", DefaultLanguage ?? string.Empty));
            pars.Add(new XElement("adminLogin", adminLogin ?? string.Empty));
            pars.Add(new XElement("adminPassword", Encrypt(adminPassword)));
            pars.Add(new XElement("portHttp", portHttp));
            pars.Add(new XElement("serviceAddress", serviceAddress ?? string.Empty));
            pars.Add(new XElement("useHttps", useHttps));
            pars.Add(new XElement("certPath", certPath ?? string.Empty));
            pars.Add(new XElement("certPassword", certPassword ?? string.Empty));

            pars.Add(new XElement("dbType", dbType));
            pars.Add(new XElement("serverSQL", serverSQL ?? string.Empty));
            pars.Add(new XElement("portSQL", portSQL));
            pars.Add(new XElement("base", baseSQL ?? string.Empty));
            pars.Add(new XElement("WindowsAuthentication", WindowsAuthentication));
            pars.Add(new XElement("user", userSQL ?? string.Empty));
            pars.Add(new XElement("password", Encrypt(passwordSQL)));

            pars.Add(new XElement("IntImport", IntImport));
            pars.Add(new XElement("IntExport", IntExport));
            pars.Add(new XElement("TimeOutClient", TimeOutClient));

            pars.Add(new XElement("exchangeMode", exchangeMode));
            pars.Add(new XElement("localExchangeRoot", localExchangeRoot ?? string.Empty));

            pars.Add(new XElement("serverFtp", serverFtp ?? string.Empty));
            pars.Add(new XElement("useSslFtp", useSslFtp));
            pars.Add(new XElement("portFtp", portFtp));
            pars.Add(new XElement("userFtp", userFtp ?? string.Empty));
            pars.Add(new XElement("passFtp", Encrypt(passFtp)));

            pars.Add(new XElement("CountThreadImport", CountThreadImport));

            doc.Save(fileSettings);
        }

        /// <summary>
        /// Returns the text of the first named element present, even if that text is empty. So
        /// &lt;certPath/&gt; yields an empty string, while &lt;portHttp/&gt; makes ReadInt fall
        /// back to its default.
        /// </summary>
        private static string ReadString(XElement root, string defaultValue, params string[] names)
        {
            foreach (string name in names)
            {
                var el = root.Element(name);
                if (el != null)
                {
                    return el.Value;
                }
            }

            return defaultValue;
        }

        private static int ReadInt(XElement root, int defaultValue, params string[] names)
        {
            string value = ReadString(root, string.Empty, names);
            return int.TryParse(value, out int number) ? number : defaultValue;
        }

        private static bool ReadBool(XElement root, bool defaultValue, params string[] names)
        {
            string value = ReadString(root, string.Empty, names);
            return bool.TryParse(value, out bool flag) ? flag : defaultValue;
        }

        private const string Key = "SETTINGS_KEY_PLACEHOLDER";
        private const string Prefix = "ENC_";

        /// <summary>
        /// Prepends the prefix, XORs the UTF-8 bytes with the key bytes repeated cyclically
        /// (position i uses key byte i mod key length), and Base64-encodes the result. Null or
        /// empty input gives an empty string, which Decrypt maps back to empty.
        /// </summary>
        private static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return string.Empty;
            byte[] bytes = Encoding.UTF8.GetBytes(Prefix + plainText);
            byte[] keyBytes = Encoding.UTF8.GetBytes(Key);
            byte[] encrypted = new byte[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                encrypted[i] = (byte)(bytes[i] ^ keyBytes[i % keyBytes.Length]);
            }
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Applies the same XOR, since XOR with the same key byte undoes itself, and then requires
        /// the prefix. Invalid Base64, or decoded text without the prefix, such as a value typed
        /// into the file by hand, returns an empty string instead of throwing.
        /// </summary>
        private static string Decrypt(string cipherText)
        {
            try
            {
                if (string.IsNullOrEmpty(cipherText)) return string.Empty;
                byte[] encrypted = Convert.FromBase64String(cipherText);
                byte[] keyBytes = Encoding.UTF8.GetBytes(Key);
                byte[] decrypted = new byte[encrypted.Length];
                for (int i = 0; i < encrypted.Length; i++)
                {
                    decrypted[i] = (byte)(encrypted[i] ^ keyBytes[i % keyBytes.Length]);
                }
                string result = Encoding.UTF8.GetString(decrypted);
                if (!result.StartsWith(Prefix, StringComparison.Ordinal)) return string.Empty;
                return result.Substring(Prefix.Length);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
