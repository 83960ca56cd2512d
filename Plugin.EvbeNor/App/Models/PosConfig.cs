/*
 * POS connection settings persisted to XML and JSON. The wallet id in use is the demo wallet when
 * one is set, otherwise the loaded one. Credentials come from decrypting CredentialsString with
 * the two parts of PluginContext.ConnectionConfig.Key, falling back to a value held only in
 * memory. Login and Password are read through Credentials and feed ToAuthenticateData.
 */
#region using

using System;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Clients.EvbeNor.Helpers;
using Clients.EvbeNor.Models;
using Clients.IikoCard.Pos.Interfaces;
using Clients.IikoCard.Pos.Models.Configs;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Interfaces;
using Serilog;

#endregion

#pragma warning disable 1591

namespace Plugin.EvbeNor.App.Models
{
    public class PosConfig : IPosConfig
    {
        /// <summary>
        /// Stored under the element name WalletId, so the file element matches the public property
        /// name while the computed WalletId itself is not serialized.
        /// </summary>
        [JsonProperty("wallet_id")]
        [XmlElement("WalletId")]
        public Guid LoadedWalletId { get; set; }

        [JsonIgnore]
        [XmlIgnore]
        public Guid WalletId
        {
            get
            {
                // For example, with DemoWalletId set, assigning WalletId changes LoadedWalletId,
                // but reading WalletId still returns the demo id.
                return DemoWalletId ?? LoadedWalletId;
            }

            set
            {
                LoadedWalletId = value;
            }
        }

        [JsonProperty("demo_wallet_id", NullValueHandling = NullValueHandling.Ignore)]
        [XmlElement]
        public Guid? DemoWalletId { get; set; }

        [JsonProperty("deposit_wallet_id")]
        [XmlElement]
        public Guid? DepositWalletId { get; set; }

        [JsonProperty("credentials")]
        [XmlElement]
        public string CredentialsString { get; set; }

        [JsonIgnore]
        [XmlIgnore]
        public Credentials Credentials
        {
            get
            {
                try
                {
                    // The encrypted string wins over the in-memory value; ConnectionConfig.Key
                    // must have the form "first:second", and its two parts are passed to Decrypt.
                    if (!string.IsNullOrWhiteSpace(this.CredentialsString))
                    {
                        var ss = PluginContext.ConnectionConfig.Key.Split(new[] {':'});
                        return JsonConvert.DeserializeObject<Credentials>(Cryptography.Decrypt(this.CredentialsString, ss[0], ss[1]));
                    }

                    return this._credentials;
                }
                catch (CryptographicException)
                {
                    // Decryption failures, such as after the key has changed, yield null without
                    // logging; a key without ':' raises an index error that is logged and also
                    // yields null.
                    return null;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, ex.Message);
                    return null;
                }
            }

            set
            {
                this._credentials = value;
            }
        }

        [JsonProperty("pos_enabled")]
        [XmlElement]
        public bool? IsEnabled { get; set; }

        [JsonProperty("pos_address")]
        [XmlElement]
        public string Address { get; set; }

        [JsonProperty("pos_port")]
        [XmlElement]
        public int? Port { get; set; }

        /// <summary>
        /// Decrypts again on every read, because it goes through Credentials.
        /// </summary>
        [JsonProperty("pos_login")]
        [XmlElement]
        public string Login => this.Credentials?.Login;

        [JsonProperty("pos_password")]
        [XmlElement]
        public string Password => this.Credentials?.Password;

        public IIikoCardPosConfig ToAuthenticateData()
        {
            return new IikoCardPosConfig()
            {
                Port = Port,
                Server = Address,
                Password = Password,
                Login = Login
            };
        }

        /// <summary>
        /// Returns a new instance on every read, with a loopback address and port 7001;
        /// credentials, wallet and enabled flag stay unset.
        /// </summary>
        public static PosConfig Default
        {
            get
            {
                return new PosConfig
                {
                    Address = "127.0.0.1",
                    Port = 7001
                };
            }
        }

        /// <summary>
        /// Backing value for the Credentials setter; it is never serialized.
        /// </summary>
        private Credentials _credentials;
    }
}
