// Stand-in for Nancy's HttpUtility: URL decoding handed on to System.Net.WebUtility.
using System.Net;

namespace Nancy.Helpers
{
    public static class HttpUtility
    {
        public static string UrlDecode(string value)
        {
            return WebUtility.UrlDecode(value);
        }
    }
}
