/*
 * Generic wrapper that places any value under a JSON "data" property.
 */
#region using

using Newtonsoft.Json;

#endregion

#pragma warning disable 1591

namespace Plugin.EvbeNor.App.Models
{
    public class OrderExternalData<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
