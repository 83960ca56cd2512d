/*
 * Loads the plugin's main config. Its server address is not stored in the file but is chosen from
 * the release type on every load, and an empty token is filled from the registry value "token".
 */
#region using

using System;
using Plugin.EvbeNor.App.Models;
using Serilog;

#endregion

namespace Plugin.EvbeNor.App.Helpers.Config
{
    public class EvbeNorConfigHelper : BaseConfigLoader<EvbeNorConfig>
    {
        protected override string BaseConfigFileName => "base.bit_plugin_config.xml";

        protected override string ConfigFileName => "bit_plugin_config.xml";

        /// <summary>
        /// Overload taking the release type; releaseType must not be null, since Equals is called
        /// on it outside the try.
        /// </summary>
        public EvbeNorConfig Load(string releaseType)
        {
            var config = base.Load();

            config.Server = GetServerFromReleaseType(releaseType);

            if (config.Server != null)
            {
                config.CableServer = new UriBuilder(config.Server)
                {
                    Path = "cable"
                }.Uri.AbsoluteUri;
            }

            try
            {
                var regToken = PluginContext.Registry.ReadRegistryValue("token", string.Empty);

                // The registry token is used only when the file has none, and the result is saved
                // so later loads read it from the file.
                if (string.IsNullOrWhiteSpace(config.Token)
                    && !string.IsNullOrWhiteSpace(regToken))
                {
                    config.Token = regToken;
                    Save(config);
                    return config;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Ок, продолжаем
            }
            catch (Exception ex)
            {
                // Other registry errors are logged, and the config is returned with its token
                // unchanged.
                Log.Error(ex, ex.Message);
            }

            return config;
        }

        protected override EvbeNorConfig GetDefaultConfig()
        {
            return EvbeNorConfig.Default;
        }

        private string GetServerFromReleaseType(string releaseType)
        {
            // Only "dev", in any letter case, selects the dev server; every other value, including
            // an empty string, gives the production server.
            if (releaseType.Equals("dev", StringComparison.OrdinalIgnoreCase))
            {
                return DevServer;
            }

            return ProdServer;
        }

        public const string ProdServer = "https://api.loyalty.example";
        public const string DevServer = "https://api.dev.loyalty.example";
    }
}
