// Stand-in for the action-cable library's models (Awesome.ActionCable.Models): a message on the cable between the BiT cloud and the plug-in.
using Newtonsoft.Json.Linq;

namespace Awesome.ActionCable.Models
{
    public class ActionCableMessage
    {
        public string Action { get; set; }

        public JObject Data { get; set; }
    }
}
