/*
 * Loads the local web server settings and replaces the IP list with the host's current IPv4
 * addresses. It then applies demo settings from the registry keys "demo" and "demo_ip" and always
 * saves the result back to file.
 */
#region using

using System;
using System.Linq;
using System.Net;
using Plugin.EvbeNor.App.Models;
using Serilog;

#endregion

namespace Plugin.EvbeNor.App.Helpers.Config
{
    internal class WebServerConfigHelper : BaseConfigLoader<WebServerConfig>
    {
        protected override string BaseConfigFileName => "base.web_server_config.xml";

        protected override string ConfigFileName => "web_server_config.xml";

        protected override WebServerConfig GetDefaultConfig() => WebServerConfig.Default;

        /// <summary>
        /// Declared without override, so it hides the base Load: a call through a
        /// BaseConfigLoader&lt;WebServerConfig&gt; reference runs only the plain file load.
        /// </summary>
        public WebServerConfig Load()
        {
            var config = base.Load();
            config.Ips = GetHostAddressList();

            var enabledDemo = GetEnabledDemo();

            // The registry can only switch demo on; a false or missing value keeps whatever the
            // file holds.
            if (enabledDemo)
            {
                config.EnabledDemo = true;
            }

            try
            {
                var demoIp = PluginContext.Registry
                    .ReadRegistryValue("demo_ip", string.Empty);

                // The registry IP fills DemoIp only when the file has none, so a value already in
                // the file wins.
                if (string.IsNullOrWhiteSpace(config.DemoIp)
                    && !string.IsNullOrWhiteSpace(demoIp))
                {
                    config.DemoIp = demoIp;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Ок, продолжаем
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }

            // Saved unconditionally, so the file always reflects the freshly detected addresses.
            Save(config);

            return config;
        }

        private bool GetEnabledDemo()
        {
            try
            {
                var enabled = PluginContext.Registry
                    .ReadRegistryValue("demo", "False");

                // bool.TryParse accepts "true" or "false" in any letter case; any other text, such
                // as "1", yields false.
                if (bool.TryParse(enabled, out var result))
                {
                    return result;
                }

                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // Ок, продолжаем
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return false;
            }
        }

        public static string[] GetHostAddressList()
        {
            // Only IPv4 addresses are kept, so a host with one IPv4 and one IPv6 address gives a
            // single entry; a DNS failure throws to the caller.
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .Where(i => i.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(item => item.ToString())
                .ToArray();
        }
    }
}
