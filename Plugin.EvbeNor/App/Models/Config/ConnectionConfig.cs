/*
 * Holds the key, restaurant code and join URL issued by the service, plus the Enable flag. Enable
 * is written to the XML file but ignored in JSON. PosConfig splits Key on ':' to decrypt
 * credentials.
 */
#region using

using System.Xml.Serialization;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Interfaces;

#endregion

namespace Plugin.EvbeNor.App.Models.Config
{
    public class ConnectionConfig : IConnectionConfig
    {
        [JsonProperty("key")]
        [XmlElement]
        public string Key { get; set; }

        [JsonProperty("restaurant_code")]
        [XmlElement]
        public string RestaurantCode { get; set; }

        [JsonProperty("join_us_url")]
        [XmlElement]
        public string JoinUsUrl { get; set; }

        [JsonIgnore]
        [XmlElement]
        public bool Enable { get; set; }

        /// <summary>
        /// Each read returns a new instance, so callers may change it freely; the placeholders hold
        /// until a successful connection replaces them.
        /// </summary>
        public static ConnectionConfig Default
        {
            get
            {
                return new ConnectionConfig()
                {
                    Enable = false,
                    JoinUsUrl = "http://",
                    Key = "",
                    RestaurantCode = "0000"
                };
            }
        }
    }
}
