/*
 * Supplies localized UI strings from XAML resource dictionaries chosen by the host terminal's UI
 * culture. GetCultureResourceDictionary caches the last dictionary and its culture key in static
 * fields and rebuilds only when the key changes. If building fails, it returns a fresh en-US
 * dictionary, which is not cached. The other methods read single strings from that dictionary or
 * copy its strings into the merged string dictionaries of a window or control.
 */
#region using

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Serilog;

#endregion

namespace Plugin.EvbeNor.App.Helpers
{
    public static class CultureHelper
    {
        public static string GetUICultureKey()
        {
            // Null when the host returns no terminal settings or no culture; otherwise the culture
            // name, such as "en-US".
            return PluginContext.Operations.GetHostTerminalSettings()?.UICulture?.ToString();
        }

        public static ResourceDictionary GetCultureResourceDictionary()
        {
            try
            {
                var langKey = GetUICultureKey();

                // LastLangKey starts empty, so the first call with a real key always builds the
                // dictionary; for example, key "ru-RU" gives a path ending in
                // "Strings.ru-RU.xaml".
                if (LastLangKey != langKey)
                {
                    var cultureResourceDictionaryUri = new Uri(string.Format(CultureStringsResPathFormat, langKey),
                        UriKind.Relative);

                    // Setting Source loads the XAML at once, so a culture with no matching file
                    // throws here and lands in the catch.
                    var resourceDictionary = new ResourceDictionary
                    {
                        Source = cultureResourceDictionaryUri
                    };

                    LastResourceDictionary = resourceDictionary;
                    LastLangKey = langKey;
                    return resourceDictionary;
                }

                return LastResourceDictionary;
            }
            catch (Exception)
            {
                // The fallback is rebuilt on every failing call, because the static cache is not
                // updated here.
                var cultureResourceDictionaryUri = new Uri(
                    string.Format(CultureStringsResPathFormat, "en-US"),
                    UriKind.Relative);

                return new ResourceDictionary
                {
                    Source = cultureResourceDictionaryUri
                };
            }
        }

        public static string GetCultureUriPath()
        {
            return GetCultureResourceDictionary().Source.LocalPath;
        }

        public static string GetCultureString(string key)
        {
            try
            {
                // The indexer yields null for a missing key, and the cast yields null for a
                // non-string value; only exceptions produce "{undefined}".
                return GetCultureResourceDictionary()[key] as string;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed get key {Key}: {ErrorMessage}", key, ex.Message);
                return "{undefined}";
            }
        }

        public static void SetLanguageDictionary(Window window) => SetLanguageDictionary(window.Resources);

        public static void SetLanguageDictionary(UserControl userControl) => SetLanguageDictionary(userControl.Resources);

        /// <summary>
        /// Copies each non-blank string of the current language dictionary into every merged
        /// dictionary whose source contains "Strings.", overriding the values defined in XAML. Keys
        /// absent from the language dictionary keep their original values.
        /// </summary>
        public static void SetLanguageDictionary(ResourceDictionary resourceDictionary)
        {
            if (resourceDictionary == null)
            {
                throw new ArgumentNullException(nameof(resourceDictionary));
            }

            var langDictionary = GetCultureResourceDictionary();

            foreach (var languageDictionary in resourceDictionary.MergedDictionaries
                .Where(item => item.Source.OriginalString.Contains("Strings.")))
            {
                foreach (string key in langDictionary.Keys)
                {
                    string localizedString = null;
                    try
                    {
                        localizedString = langDictionary[key] as string;

                        if (!string.IsNullOrWhiteSpace(localizedString))
                        {
                            // The indexer adds the key when the target dictionary lacks it.
                            languageDictionary[key] = localizedString;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one key is logged, and the loop continues with the next
                        // key.
                        Log.Error(
                            ex,
                            "Failed to set key {Key} to localized value {Value}: {ErrorMessage}",
                            key,
                            localizedString,
                            ex.Message);
                    }
                }
            }
        }

        private static string CultureStringsResPathFormat
        {
            get
            {
                return "/Plugin.EvbeNor;component/App/Wpf/Res/Strings/Strings.{0}.xaml";
            }
        }

        /// <summary>
        /// Shared by all callers; the pair is updated together in GetCultureResourceDictionary.
        /// </summary>
        private static ResourceDictionary LastResourceDictionary;
        private static string LastLangKey = string.Empty;
    }
}
