/*
 * Loads the POS connection settings from file. When EvbeNorConnectHelper.Connect succeeds, it
 * overwrites them with the address, port, credentials, wallet and enabled flag from the response
 * and saves. A failed, missing or throwing connection leaves the file values in use.
 */
#region using

using System;
using Clients.EvbeNor.Models;
using Plugin.EvbeNor.App.Models;
using Serilog;

#endregion

namespace Plugin.EvbeNor.App.Helpers.Config
{
    internal class PosConfigHelper : BaseConfigLoader<PosConfig>
    {
        protected override string BaseConfigFileName => "base.pos_config.xml";

        protected override string ConfigFileName => "pos_config.xml";

        public override PosConfig Load()
        {
            var config = base.Load();

            try
            {
                var connectionResult = EvbeNorConnectHelper.Connect();

                if (connectionResult != null)
                {
                    if (connectionResult.IsSuccess)
                    {
                        config.IsEnabled = connectionResult.PosEnabled;
                        config.Address = connectionResult.PosAddress;
                        config.CredentialsString = connectionResult.CredentialsString;
                        // The Credentials value set here is held only in memory; the PosConfig
                        // getter prefers decrypting CredentialsString whenever that is non-blank.
                        config.Credentials = connectionResult.Credentials;
                        config.Port = connectionResult.PosPort;
                        // A missing wallet id is stored as Guid.Empty.
                        config.WalletId = connectionResult.WalletId ?? Guid.Empty;
                        Save(config);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }

            return config;
        }

        protected override PosConfig GetDefaultConfig()
        {
            return PosConfig.Default;
        }
    }
}
