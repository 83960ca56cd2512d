/*
 * Reads a named value from the plugin's key under HKEY_CURRENT_USER, opened read-only on each
 * call. A missing key or value yields the default, and other values come back as their ToString
 * text.
 */
using Microsoft.Win32;
using Plugin.Extension;

namespace Plugin.EvbeNor.App.Helpers
{
    /// <summary>
    /// Чтение настроек плагина из реестра: HKEY_CURRENT_USER\Software\Plugin.BeInTouch
    /// </summary>
    public class RegistryHelper
    {
        public const string PluginKeyPath = @"Software\" + Consts.PluginName;

        public string ReadRegistryValue(string name, string defaultValue)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(PluginKeyPath))
            {
                return key?.GetValue(name)?.ToString() ?? defaultValue;
            }
        }
    }
}
