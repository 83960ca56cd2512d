// Stand-in for the hosts behind the client libraries: loads the in-process BiT cloud and iikoCard POS server from the world file.
using System.IO;
using Newtonsoft.Json.Linq;

namespace Stubs.Clouds
{
    public static class Clouds
    {
        public static void Load(string worldJsonPath)
        {
            var world = JObject.Parse(File.ReadAllText(worldJsonPath));
            BitCloud.Current = new BitCloud((JObject)world["bit"]);
            PosServer.Current = new PosServer((JObject)world["pos"]);
        }

        internal static string Digits(string phone)
        {
            var digits = new System.Text.StringBuilder();
            foreach (var c in phone ?? string.Empty)
            {
                if (char.IsDigit(c))
                {
                    digits.Append(c);
                }
            }

            return digits.ToString();
        }
    }
}
