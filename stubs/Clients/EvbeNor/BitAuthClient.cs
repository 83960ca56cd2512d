// Stand-in for the BiT client library's auth client: Connect to the in-process BiT cloud with the restaurant's token.
using System;
using Clients.EvbeNor.Models;
using RestSharp;
using Stubs.Clouds;

namespace Clients.EvbeNor
{
    public class BitAuthClient
    {
        private readonly EvbeNorSettings _settings;

        public BitAuthClient(EvbeNorSettings settings)
        {
            _settings = settings;
        }

        public RestResponse<ConnectResponse> Connect(string[] ips, int port, Version version, bool isMainTerminal)
        {
            var request = new RestRequest("connect", Method.Post);
            var statusCode = BitCloud.Current.Connect(_settings.AuthToken, ips, port, version, isMainTerminal, out var data);
            return Responses.Make(request, statusCode, data);
        }
    }
}
