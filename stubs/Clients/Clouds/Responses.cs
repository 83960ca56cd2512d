// Stand-in for the HTTP answers of the BiT cloud and the iikoCard POS server: RestSharp responses built in process.
using System.Net;
using Newtonsoft.Json;
using RestSharp;

namespace Stubs.Clouds
{
    internal static class Responses
    {
        public static RestResponse Make(RestRequest request, HttpStatusCode statusCode, object body)
        {
            return new RestResponse(request)
            {
                StatusCode = statusCode,
                IsSuccessStatusCode = (int)statusCode >= 200 && (int)statusCode <= 299,
                ResponseStatus = ResponseStatus.Completed,
                ContentType = "application/json",
                Content = JsonConvert.SerializeObject(body)
            };
        }

        /// <summary>
        /// Data is the given object itself; RestSharp would build Data by deserializing Content.
        /// </summary>
        public static RestResponse<T> Make<T>(RestRequest request, HttpStatusCode statusCode, T data)
        {
            return new RestResponse<T>(request)
            {
                StatusCode = statusCode,
                IsSuccessStatusCode = (int)statusCode >= 200 && (int)statusCode <= 299,
                ResponseStatus = ResponseStatus.Completed,
                ContentType = "application/json",
                Content = JsonConvert.SerializeObject(data),
                Data = data
            };
        }
    }
}
