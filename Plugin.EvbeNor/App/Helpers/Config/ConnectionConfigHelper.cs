/*
 * Loads the connection config from file, then refreshes it from the result of
 * EvbeNorConnectHelper.Connect, saving only when the connection succeeded.
 */
#region using

using System;
using Plugin.EvbeNor.App.Models.Config;
using Serilog;

#endregion

namespace Plugin.EvbeNor.App.Helpers.Config
{
    internal class ConnectionConfigHelper : BaseConfigLoader<ConnectionConfig>
    {
        protected override string BaseConfigFileName => "base.connection_config.xml";

        protected override string ConfigFileName => "connection_config.xml";

        public override ConnectionConfig Load()
        {
            var config = base.Load();

            try
            {
                // Connect reads PluginContext.WebServerConfig and may answer from its cache, so
                // the web server config must be set before this runs.
                var connectionResult = EvbeNorConnectHelper.Connect();

                // A failed or missing result only clears Enable in memory; nothing is saved, so
                // the file keeps its last values.
                if (connectionResult == null || !connectionResult.IsSuccess)
                {
                    config.Enable = false;
                    return config;
                }

                if (connectionResult.IsSuccess)
                {
                    config.Enable = true;
                    config.RestaurantCode = connectionResult.RestaurantCode;
                    config.JoinUsUrl = connectionResult.JoinUsUrl;
                    config.Key = connectionResult.Key;
                    // Saved only on success, so the file holds the key, code and URL of the last
                    // successful connection.
                    Save(config);
                }
            }
            catch (Exception ex)
            {
                // Any exception from Connect is logged, and the config is returned with whatever
                // values it held at that point.
                Log.Error(ex, ex.Message);
            }

            return config;
        }

        protected override ConnectionConfig GetDefaultConfig()
        {
            return ConnectionConfig.Default;
        }
    }
}
