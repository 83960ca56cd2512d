/*
 * Holds a single persisted switch, OpenDiagnostic, written to XML under its property name and to
 * JSON as "open_diagnostic".
 */
#region using

using System.Xml.Serialization;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Interfaces;

#endregion

namespace Plugin.EvbeNor.App.Models.Config
{
    public class PluginConfig : IPluginConfig
    {
        [JsonProperty("open_diagnostic")]
        [XmlElement]
        public bool OpenDiagnostic { get; set; }

        /// <summary>
        /// Returns a new instance on every read, with diagnostics turned on.
        /// </summary>
        public static PluginConfig Default
        {
            get
            {
                return new PluginConfig
                {
                    OpenDiagnostic = true
                };
            }
        }
    }
}
