/*
 * Local web server settings: the demo IP and flag, the port and the list of IPs, each written to
 * XML and JSON.
 */
#region using

using System.Xml.Serialization;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Interfaces;

#endregion

namespace Plugin.EvbeNor.App.Models
{
    public class WebServerConfig : IWebServerConfig
    {
        [JsonProperty("demo_ip")]
        [XmlElement]
        public string DemoIp { get; set; }

        [JsonProperty("demo")]
        [XmlElement]
        public bool EnabledDemo { get; set; }

        [JsonProperty("port")]
        [XmlElement]
        public int Port { get; set; }

        /// <summary>
        /// WebServerConfigHelper replaces this with the host's IPv4 addresses on every load, so
        /// values read from the file are overwritten.
        /// </summary>
        [JsonProperty("ips")]
        [XmlElement]
        public string[] Ips { get; set; }

        /// <summary>
        /// Returns a new instance on every read, with demo off, port 9002 and an empty IP array
        /// rather than null.
        /// </summary>
        public static WebServerConfig Default
        {
            get
            {
                return new WebServerConfig()
                {
                    DemoIp = "",
                    EnabledDemo = false,
                    Port = 9002,
                    Ips = new string[0]
                };
            }
        }
    }
}
