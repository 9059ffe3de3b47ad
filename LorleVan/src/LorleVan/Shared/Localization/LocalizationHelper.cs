using System;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Threading;
using NLog;

namespace LorleVan.Shared.Localization
{
    /// <summary>
    /// Helper class for managing localization strings
    /// </summary>
    public static class LocalizationHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static ResourceManager? _resourceManager;

        // Event fired when culture changes
        public static event System.Action? CultureChanged;

        /// <summary>
        /// The ResourceManager constructor only records the base name; a wrong name surfaces later
        /// as MissingManifestResourceException from GetString, which GetString catches and turns
        /// into the key itself. So the fallback branch here runs only if construction throws, not
        /// when the resources are absent.
        /// </summary>
        static LocalizationHelper()
        {
            try
            {
                // Initialize ResourceManager for our shared resources
                _resourceManager = new ResourceManager("Resources.Strings", typeof(LocalizationHelper).Assembly);
                Logger.Debug("LocalizationHelper initialized successfully with Resources.Strings");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize LocalizationHelper with Resources.Strings, trying LorleVan.Shared.Resources.Strings");
                try
                {
                    // Fallback to LorleVan.Shared.Resources.Strings if the first attempt fails
                    _resourceManager = new ResourceManager("LorleVan.Shared.Resources.Strings", typeof(LocalizationHelper).Assembly);
                    Logger.Debug("LocalizationHelper initialized successfully with LorleVan.Shared.Resources.Strings");
                }
                catch (Exception ex2)
                {
                    Logger.Error(ex2, "Failed to initialize LocalizationHelper");
                }
            }
        }

        /// <summary>
        /// Gets a localized string by key with fallback to key itself
        /// </summary>
        /// <param name="key">The resource key</param>
        /// <returns>The localized string or the key if not found</returns>
        public static string GetString(string key)
        {
            try
            {
                if (string.IsNullOrEmpty(key))
                {
                    Logger.Warn("Attempted to get localized string with null or empty key");
                    return string.Empty;
                }

                CultureInfo currentCulture = Thread.CurrentThread.CurrentUICulture;
                Logger.Debug("Getting string for key '{Key}' with culture '{Culture}'", key, currentCulture.Name);
                
                // If both constructions failed, _resourceManager stays null and this throws
                // NullReferenceException, which the catch below turns into returning the key.
                // Lookup uses the calling thread's UI culture, so a thread that SetCulture never
                // touched and that was started before the defaults were set may read another
                // language.
                string? result = _resourceManager!.GetString(key, currentCulture);
                
                if (result == null)
                {
                    Logger.Warn("Localized string not found for key: {Key} in culture: {Culture}", key, currentCulture.Name);
                    return key; // Return key as fallback
                }

                Logger.Debug("Retrieved localized string for key '{Key}': '{Value}'", key, result);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error retrieving localized string for key: {Key}", key);
                return key; // Return key as fallback
            }
        }

        /// <summary>
        /// Gets a formatted localized string by key with parameters
        /// </summary>
        /// <param name="key">The resource key</param>
        /// <param name="args">Format arguments</param>
        /// <returns>The formatted localized string or the key if not found</returns>
        public static string GetFormattedString(string key, params object[] args)
        {
            try
            {
                string template = GetString(key);
                // A template with more placeholders than args throws FormatException and the
                // caller gets the raw key, not the template. A missing key also returns the key,
                // which is then formatted; braces in a key would throw and still yield the key.
                return string.Format(template, args);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error formatting localized string for key: {Key}", key);
                return key; // Return key as fallback
            }
        }

        /// <summary>
        /// Sets the culture for localization
        /// </summary>
        /// <param name="cultureCode">The culture code (e.g., "en", "de", "es")</param>
        public static void SetCulture(string cultureCode)
        {
            try
            {
                if (string.IsNullOrEmpty(cultureCode))
                {
                    Logger.Warn("Attempted to set culture with null or empty culture code");
                    return;
                }

                // The previous name is read before the change so the log shows the transition.
                string previousCulture = Thread.CurrentThread.CurrentUICulture.Name;
                // The CultureInfo constructor throws CultureNotFoundException for unknown names,
                // caught below; in that case neither thread nor defaults change and CultureChanged
                // is not raised. The code is not mapped or checked against GetSupportedLanguages,
                // so any valid culture is accepted.
                CultureInfo culture = new(cultureCode);
                // Both CurrentCulture and CurrentUICulture are set so number and date formatting
                // follow the same language as resource lookup.
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
                
                // Set default culture for new threads
                CultureInfo.DefaultThreadCurrentCulture = culture;
                // The defaults affect threads and thread-pool work that have not set their own
                // culture; other already-running threads keep their current culture.
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                
                Logger.Info("Culture changed from '{PreviousCulture}' to '{NewCulture}' ({DisplayName})", previousCulture, cultureCode, culture.DisplayName);
                Logger.Info("Current Thread ID: {ThreadId}, Thread Name: {ThreadName}", 
                    Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name ?? "Unnamed");
                
                // Log stack trace to see who called SetCulture
                var stackTrace = new System.Diagnostics.StackTrace(true);
                // Captures a full stack with file info on every call, which has a cost even when
                // Debug logging is off, since it is built before the log call.
                Logger.Debug("SetCulture called from: {StackTrace}", stackTrace.ToString());
                
                // Notify subscribers that culture has changed
                CultureChanged?.Invoke();
                
                Logger.Info("Culture successfully set to: {CultureCode} ({CultureName})", cultureCode, culture.DisplayName);
            }
            catch (CultureNotFoundException ex)
            {
                Logger.Error(ex, "Invalid culture code: {CultureCode}", cultureCode);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error setting culture to: {CultureCode}", cultureCode);
            }
        }

        /// <summary>
        /// Gets the current culture code
        /// </summary>
        /// <returns>The current culture code</returns>
        public static string GetCurrentCultureCode()
        {
            try
            {
                CultureInfo? culture = Thread.CurrentThread.CurrentUICulture;
                if (culture == null)
                {
                    Logger.Warn("CurrentUICulture is null, defaulting to English");
                    return "en";
                }

                // Map the culture to our supported languages
                string mappedCulture = MapNavisworksLanguageToCode(culture.Name);
                // The mapper returns "en" for anything it does not know, so this check only fails
                // if the mapper returns a code missing from GetSupportedLanguages.
                if (IsLanguageSupported(mappedCulture))
                {
                    Logger.Debug("Current culture code: {LanguageCode}", mappedCulture);
                    return mappedCulture;
                }

                Logger.Debug("Current culture '{CultureName}' not supported, defaulting to English", culture.Name);
                return "en";
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting current culture code, defaulting to English");
                return "en";
            }
        }

        /// <summary>
        /// Gets the Navisworks default language
        /// </summary>
        /// <returns>The detected language code</returns>
        public static string GetNavisworksLanguage()
        {
            try
            {
                // First, try to get the current UI culture
                CultureInfo? culture = Thread.CurrentThread.CurrentUICulture;
                // CurrentUICulture is declared non-nullable; this branch is defensive.
                if (culture == null)
                {
                    Logger.Warn("CurrentUICulture is null, defaulting to English");
                    return "en";
                }

                Logger.Debug("Detected Language: {CultureName}", culture.Name);
                Logger.Debug("Display Name: {DisplayName}", culture.DisplayName);
                Logger.Debug("Two Letter ISO: {TwoLetterISO}", culture.TwoLetterISOLanguageName);

                // Map the culture to our supported languages
                string mappedLanguage = MapNavisworksLanguageToCode(culture.Name);
                if (IsLanguageSupported(mappedLanguage))
                {
                    Logger.Info("Using detected language: {LanguageCode}", mappedLanguage);
                    return mappedLanguage;
                }

                Logger.Warn("Detected language '{CultureName}' not supported, defaulting to English", culture.Name);
                return "en";
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error detecting Navisworks language, defaulting to English");
                return "en";
            }
        }

        /// <summary>
        /// Maps Navisworks language strings to our language codes.
        /// Accepts culture names (e.g. "zh-CN"), language names in English or
        /// natively (e.g. "简体中文") and Windows LCIDs (e.g. "2052", "1028").
        /// </summary>
        /// <param name="navisworksLanguage">The culture string to map</param>
        /// <returns>The corresponding two-letter language code</returns>
        private static string MapNavisworksLanguageToCode(string navisworksLanguage)
        {
            try
            {
                // Empty or null input maps to English rather than being treated as unknown.
                if (string.IsNullOrEmpty(navisworksLanguage))
                {
                    return "en";
                }

                // Normalize the input for case-insensitive comparison
                string normalizedInput = navisworksLanguage.Trim().ToLowerInvariant();

                // Map common Navisworks language strings to our language codes
                switch (normalizedInput)
                {
                    // Input is trimmed and lower-cased first, so every case label must be
                    // lower-case to ever match; "pt-br" matches even though the returned code is
                    // "pt-BR".
                    case "english":
                    case "en":
                    case "en-us":
                    case "en-gb":
                    case "1033": // Windows LCID for English (United States)
                        return "en";
                    case "deutsch":
                    case "de":
                    case "de-de":
                    case "de-at":
                    case "de-ch":
                    case "1031": // Windows LCID for German (Germany)
                    case "german":
                        return "de";
                    case "spanish":
                    case "español":
                    case "es":
                    case "es-es":
                    case "es-mx":
                    case "3082": // Windows LCID for Spanish (Spain)
                        return "es";
                    case "fr":
                    case "fr-ca":
                    case "fr-fr":
                    case "1036": // Windows LCID for French (France)
                    case "french":
                    case "français":
                        return "fr";
                    case "italian":
                    case "it":
                    case "it-it":
                    case "1040": // Windows LCID for Italian (Italy)
                    case "italiano":
                        return "it";
                    case "ja":
                    case "ja-jp":
                    case "1041": // Windows LCID for Japanese (Japan)
                    case "japanese":
                    case "日本語":
                        return "ja";
                    case "ko":
                    case "ko-kr":
                    case "1042": // Windows LCID for Korean (Korea)
                    case "korean":
                    case "한국어":
                        return "ko";
                    case "russian":
                    case "русский":
                    case "ru":
                    case "ru-ru":
                    case "1049": // Windows LCID for Russian (Russia)
                        return "ru";
                    case "chinese":
                    case "zh-hans":
                    case "中文":
                    case "zh-cn":
                    case "zh-sg":
                    // Culture names reach this method as "zh-CN" etc.; LCID strings and native
                    // names only match when a caller passes them in that form.
                    case "2052": // 简体中文 (default Chinese — Simplified)
                    case "简体中文":
                    case "zh-chs":
                    case "chinese (prc)":
                    case "chinese simplified":
                        return "zh-cn";
                    case "zh-hant":
                    case "zh-mo":
                    case "zh-tw":
                    case "zh-hk":
                    case "繁體中文":
                    case "1028": // 繁體中文 (Chinese — Traditional)
                    case "zh-cht":
                    case "chinese (traditional)":
                    case "chinese traditional":
                    case "chinese (taiwan)":
                        return "zh-tw";
                    case "pt":
                    case "pt-br":
                    case "1046": // Windows LCID for Portuguese (Brazil)
                    case "portuguese (brazil)":
                    case "portuguese":
                    case "brazilian portuguese":
                    case "português brasileiro":
                    case "português":
                        return "pt-BR";
                    // Plain "zh" is handled here rather than as a case label, so it logs which
                    // script was chosen before returning Simplified.
                    default:
                        // Special handling for ambiguous Chinese language indicator
                        if (normalizedInput == "zh")
                        {
                            Logger.Debug("Ambiguous Chinese language code 'zh', defaulting to Simplified (zh-cn)");
                            return "zh-cn"; // Default to Simplified for ambiguous "zh"
                        }
                        
                        Logger.Debug("Unknown Navisworks language: {Language}, defaulting to English", navisworksLanguage);
                        return "en"; // Default to English for unknown languages
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error mapping Navisworks language '{Language}', defaulting to English", navisworksLanguage);
                return "en";
            }
        }

        /// <summary>
        /// Gets all supported language codes
        /// </summary>
        /// <returns>Array of supported language codes</returns>
        public static string[] GetSupportedLanguages()
        {
            // A new array is built on every call, so callers may modify the result freely. The
            // codes here must match what MapNavisworksLanguageToCode returns, or
            // IsLanguageSupported rejects a mapped language and callers fall back to English.
            // Casing is mixed: "zh-cn" and "zh-tw" are lower-case while "pt-BR" is not.
            return new[] { "en", "de", "es", "fr", "it", "ja", "ko", "ru", "zh-cn", "zh-tw", "pt-BR" };
        }

        /// <summary>
        /// Checks if a language is supported
        /// </summary>
        /// <param name="languageCode">The language code to check</param>
        /// <returns>True if supported, false otherwise</returns>
        public static bool IsLanguageSupported(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode))
            {
                return false;
            }

            // Comparison is trimmed and case-insensitive, so " PT-br " counts as supported.
            string candidate = languageCode.Trim();
            return Array.Exists(GetSupportedLanguages(), supported =>
                string.Equals(supported, candidate, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets the display name for a language code
        /// </summary>
        /// <param name="languageCode">The language code</param>
        /// <returns>The display name or the code if not found</returns>
        public static string GetLanguageDisplayName(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode))
            {
                return string.Empty;
            }

            // Canonicalise casing (e.g. "PT-BR" -> "pt-BR") so the localized-string
            // lookup below hits a consistent key for case-insensitive callers.
            string? canonical = Array.Find(GetSupportedLanguages(), supported =>
                string.Equals(supported, languageCode.Trim(), StringComparison.OrdinalIgnoreCase));
            // Unsupported codes are kept as trimmed input, so the key uses the caller's casing,
            // e.g. "Language_xx-YY".
            string normalized = canonical ?? languageCode.Trim();

            string displayNameKey = "Language_" + normalized;
            string displayName = GetString(displayNameKey);
            
            // GetString returns the key itself on a miss or error, so equality with the key means
            // no display name exists. The untrimmed original code is returned, e.g. " de " if
            // "Language_de" is missing.
            if (string.IsNullOrEmpty(displayName) || displayName == displayNameKey)
            {
                return languageCode; // Return the code if no display name found
            }
            
            return displayName;
        }
    }
}
