/*
 * Keeps one process-wide gettext catalog and current language for translating text. Loading or
 * reloading scans <base>/locale for language folders that hold LC_MESSAGES/messages.mo, then
 * SetLanguage maps a requested code onto that list, switches the culture and opens the matching
 * catalog, which the _ and _n helpers read. The lookup methods call EnsureInitialized first, so
 * the scan happens lazily against the application directory if nothing loaded explicitly; _ and _n
 * do not, and return source text until a catalog is set. SyncRoot guards the language list, the
 * catalog and CurrentLanguage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NGettext;

namespace GarroVia
{
    internal static class LocaleManager
    {
        private const string Domain = "messages";
        /// <summary>
        /// Guards SupportedLanguages, _catalog and CurrentLanguage; methods ending in Unsafe expect
        /// the caller to already hold it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Always holds "en" first, then each language folder found by the last scan, deduplicated
        /// case-insensitively.
        /// </summary>
        private static readonly List<string> SupportedLanguages = new List<string>();
        /// <summary>
        /// Null when the current language has no loadable .mo file; the translation helpers then
        /// return the source text.
        /// </summary>
        private static ICatalog _catalog;
        private static bool _initialized;
        private static string _localeDir = Path.Combine(AppContext.BaseDirectory, "locale");
        private static string _loadedBasePath = string.Empty;

        public static string CurrentLanguage { get; private set; } = "en";

        public static class Langs
        {
            public const string EN = "en";

            public static List<string> All => GetSupportedLanguages();
        }

        /// <summary>
        /// Rescans only when the resolved base path differs from the last loaded one (compared
        /// case-insensitively), so repeated calls with the same path return early; ReloadLocales
        /// always rescans.
        /// </summary>
        public static void LoadLocales(string appPath)
        {
            string basePath = string.IsNullOrWhiteSpace(appPath) ? AppContext.BaseDirectory : appPath;
            basePath = Path.GetFullPath(basePath);

            lock (SyncRoot)
            {
                if (_initialized && string.Equals(_loadedBasePath, basePath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _loadedBasePath = basePath;
                _localeDir = Path.Combine(basePath, "locale");
                RefreshSupportedLanguagesUnsafe();
                _initialized = true;
            }

            // Reapplies the current language outside the lock so the catalog is reopened from the
            // new folder; if that language is gone after the scan it falls back to "en".
            SetLanguage(CurrentLanguage);
        }

        /// <summary>
        /// Same as LoadLocales but without the already-loaded check, so language folders added or
        /// removed on disk are picked up.
        /// </summary>
        public static void ReloadLocales(string appPath)
        {
            string basePath = string.IsNullOrWhiteSpace(appPath) ? AppContext.BaseDirectory : appPath;
            basePath = Path.GetFullPath(basePath);

            lock (SyncRoot)
            {
                _loadedBasePath = basePath;
                _localeDir = Path.Combine(basePath, "locale");
                RefreshSupportedLanguagesUnsafe();
                _initialized = true;
            }

            SetLanguage(CurrentLanguage);
        }

        /// <summary>
        /// Returns the language actually applied: "de_de" becomes "de-DE" if a folder of that
        /// spelling exists, otherwise "en". Setting CurrentCulture changes the calling thread's
        /// culture, not that of other threads.
        /// </summary>
        public static string SetLanguage(string language)
        {
            EnsureInitialized();

            string resolvedLanguage = ResolveLanguage(language);
            CultureInfo culture = CreateCulture(resolvedLanguage);
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;

            lock (SyncRoot)
            {
                CurrentLanguage = resolvedLanguage;
                // The catalog is built while holding the lock, so translation calls on other
                // threads wait until it is ready.
                _catalog = CreateCatalog(resolvedLanguage, culture);
            }

            return resolvedLanguage;
        }

        public static bool IsSupportedLanguage(string language)
        {
            EnsureInitialized();
            return !string.IsNullOrEmpty(FindSupportedLanguage(language));
        }

        /// <summary>
        /// Never returns empty: unknown, null or blank codes resolve to "en".
        /// </summary>
        public static string ResolveLanguage(string language)
        {
            EnsureInitialized();

            string supportedLanguage = FindSupportedLanguage(language);
            if (!string.IsNullOrEmpty(supportedLanguage))
            {
                return supportedLanguage;
            }

            return Langs.EN;
        }

        /// <summary>
        /// Tries header entries in written order and discards the q weights. Per entry an exact
        /// match wins, then the part before the first hyphen. Example: "fr-CA,fr;q=0.9" with only
        /// fr installed returns "fr" from the first entry's base code. With no match at all the
        /// result is "en".
        /// </summary>
        public static string FindBestLanguage(string acceptLanguageHeader)
        {
            EnsureInitialized();

            if (string.IsNullOrWhiteSpace(acceptLanguageHeader))
            {
                return Langs.EN;
            }

            string[] candidates = acceptLanguageHeader.Split(',');
            foreach (string candidate in candidates)
            {
                string language = candidate.Split(';')[0].Trim();
                string supportedLanguage = FindSupportedLanguage(language);
                if (!string.IsNullOrEmpty(supportedLanguage))
                {
                    return supportedLanguage;
                }

                int separatorIndex = language.IndexOf('-');
                if (separatorIndex > 0)
                {
                    supportedLanguage = FindSupportedLanguage(language.Substring(0, separatorIndex));
                    if (!string.IsNullOrEmpty(supportedLanguage))
                    {
                        return supportedLanguage;
                    }
                }
            }

            return Langs.EN;
        }

        public static List<string> GetSupportedLanguages()
        {
            EnsureInitialized();
            lock (SyncRoot)
            {
                // Returns a copy, so callers can iterate or change it without holding the lock.
                return new List<string>(SupportedLanguages);
            }
        }

        /// <summary>
        /// Upper-cases the resolved code, e.g. "pt-br" gives "PT-BR" when installed, and anything
        /// unsupported gives "EN".
        /// </summary>
        public static string GetLanguageDisplayName(string language)
        {
            return ResolveLanguage(language).ToUpperInvariant();
        }

        /// <summary>
        /// Null or empty input returns an empty string without touching the catalog, since gettext
        /// uses the empty message id for the catalog header.
        /// </summary>
        public static string _(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            lock (SyncRoot)
            {
                return _catalog != null ? _catalog.GetString(text) : text;
            }
        }

        /// <summary>
        /// Formats only when arguments are passed, so literal braces in text are left alone without
        /// args; with args the translated text must be a valid composite format.
        /// </summary>
        public static string _(string text, params object[] args)
        {
            string messageText = _(text);
            if (args != null && args.Length > 0)
            {
                return string.Format(CultureInfo.CurrentCulture, messageText, args);
            }

            return messageText;
        }

        /// <summary>
        /// Without a catalog, uses the English rule: count 1 gives singular and anything else,
        /// including 0, gives plural. With a catalog, the .mo plural rules pick the form. The count
        /// is not inserted automatically and must be in args if the text shows it.
        /// </summary>
        public static string _n(string singular, string plural, long count, params object[] args)
        {
            string messageText;
            lock (SyncRoot)
            {
                messageText = _catalog != null
                    ? _catalog.GetPluralString(singular, plural, count)
                    : (count == 1 ? singular : plural);
            }

            if (args != null && args.Length > 0)
            {
                return string.Format(CultureInfo.CurrentCulture, messageText, args);
            }

            return messageText;
        }

        /// <summary>
        /// Reads _initialized without the lock; LoadLocales takes the lock itself and returns early
        /// if another thread already loaded the same path.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            LoadLocales(AppContext.BaseDirectory);
        }

        /// <summary>
        /// Caller must hold SyncRoot. A folder counts as a language only if
        /// locale/&lt;name&gt;/LC_MESSAGES/messages.mo exists; a missing locale directory leaves
        /// just "en".
        /// </summary>
        private static void RefreshSupportedLanguagesUnsafe()
        {
            SupportedLanguages.Clear();
            SupportedLanguages.Add(Langs.EN);

            if (!Directory.Exists(_localeDir))
            {
                return;
            }

            foreach (string languageDir in Directory.GetDirectories(_localeDir))
            {
                string language = Path.GetFileName(languageDir);
                if (string.IsNullOrWhiteSpace(language))
                {
                    continue;
                }

                string moPath = Path.Combine(languageDir, "LC_MESSAGES", Domain + ".mo");
                if (File.Exists(moPath))
                {
                    AddSupportedLanguageUnsafe(language);
                }
            }
        }

        /// <summary>
        /// Keeps the first spelling seen, so folders "de" and "DE" on a case-sensitive file system
        /// give a single entry.
        /// </summary>
        private static void AddSupportedLanguageUnsafe(string language)
        {
            foreach (string existingLanguage in SupportedLanguages)
            {
                if (string.Equals(existingLanguage, language, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            SupportedLanguages.Add(language);
        }

        /// <summary>
        /// Trims, turns '_' into '-', then returns the stored spelling of a case-insensitive match,
        /// or an empty string, which callers treat as not supported.
        /// </summary>
        private static string FindSupportedLanguage(string language)
        {
            string normalizedLanguage = NormalizeLanguage(language);
            if (string.IsNullOrEmpty(normalizedLanguage))
            {
                return string.Empty;
            }

            lock (SyncRoot)
            {
                foreach (string supportedLanguage in SupportedLanguages)
                {
                    if (string.Equals(supportedLanguage, normalizedLanguage, StringComparison.OrdinalIgnoreCase))
                    {
                        return supportedLanguage;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns null when the .mo file is missing or the Catalog constructor throws, so lookups
        /// fall back to source text; "en" without its own folder therefore stays untranslated.
        /// </summary>
        private static ICatalog CreateCatalog(string language, CultureInfo culture)
        {
            string moPath = Path.Combine(_localeDir, language, "LC_MESSAGES", Domain + ".mo");
            if (!File.Exists(moPath))
            {
                return null;
            }

            try
            {
                var catalog = new Catalog(Domain, _localeDir, culture);
                return catalog;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A folder name that is not a valid culture name still becomes CurrentLanguage, but the
        /// culture falls back to "en".
        /// </summary>
        private static CultureInfo CreateCulture(string language)
        {
            try
            {
                return new CultureInfo(language);
            }
            catch (CultureNotFoundException)
            {
                return new CultureInfo(Langs.EN);
            }
        }

        private static string NormalizeLanguage(string language)
        {
            if (string.IsNullOrWhiteSpace(language))
            {
                return string.Empty;
            }

            return language.Trim().Replace('_', '-');
        }
    }
}
