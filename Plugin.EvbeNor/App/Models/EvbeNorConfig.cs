/*
 * Holds the main plugin settings. Only Token is stored in the XML file; Server and CableServer are
 * XmlIgnore and are set by EvbeNorConfigHelper on each load.
 */
#region using

using System.Xml.Serialization;
using Clients.EvbeNor.Models;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Interfaces;

#endregion

#pragma warning disable 1591

namespace Plugin.EvbeNor.App.Models
{
    public class EvbeNorConfig : IEvbeNorConfig
    {
        [JsonProperty("plugin_auth_token")]
        [XmlElement]
        public string Token { get; set; }

        [JsonProperty("server")]
        [XmlIgnore]
        public string Server { get; set; }

        [JsonIgnore]
        [XmlIgnore]
        public string CableServer { get; set; }

        /// <summary>
        /// new Uri throws when Server is null or not an absolute URI, so call this only after the
        /// helper has set Server.
        /// </summary>
        public EvbeNorSettings ToEvbeNorSettings()
        {
            return new EvbeNorSettings()
            {
                AuthToken = Token,
                BaseUri = new System.Uri(Server)
            };
        }

        /// <summary>
        /// Returns a new instance on every read, pointing at the production server with an empty
        /// token.
        /// </summary>
        public static EvbeNorConfig Default
        {
            get
            {
                return new EvbeNorConfig()
                {
                    Server = EvbeNorConfigHelper.ProdServer,
                    Token = ""
                };
            }
        }
    }
}
