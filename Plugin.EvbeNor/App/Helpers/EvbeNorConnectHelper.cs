/*
 * Obtains the plugin's connection data from the auth client and caches it in the app cache under
 * "ConnectResponse". Connect returns the cached response while one exists; otherwise it calls the
 * client with the web server's addresses and port, the release version and whether this terminal
 * is the main one. Successful responses stay cached for twelve hours and unauthorized ones for one
 * hour. Every other outcome returns a new response with IsSuccess false and caches nothing, so the
 * next call retries. ClearConnect drops the cached entry to force a fresh call.
 */
#region using

using System;
using System.Linq;
using System.Net;
using Clients.EvbeNor.Models;
using LazyCache;
using Plugin.Extension;
using RestSharp;
using Serilog;

#endregion

namespace Plugin.EvbeNor.App.Helpers
{
    internal static class EvbeNorConnectHelper
    {
        public static void ClearConnect()
        {
            PluginContext.AppCache.Remove("ConnectResponse");
        }

        public static ConnectResponse Connect()
        {
            var address = PluginContext.WebServerConfig.Ips;

            if (PluginContext.WebServerConfig.EnabledDemo)
            {
                address = address.Prepend(PluginContext.WebServerConfig.DemoIp).Distinct().ToArray();
            }

            var connectResponse = PluginContext.AppCache.Get<ConnectResponse>("ConnectResponse");
            if (connectResponse != null)
            {
                Log.Information("Данные по авторизации EvbeNor были получены из кэша.");
                return connectResponse;
            }

            var result = PluginContext.BitAuthClient.Connect(
                    address,
                    PluginContext.WebServerConfig.Port,
                    Version.Parse(Consts.ReleaseVersion),
                    PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal);

            if (result == null)
            {
                return new ConnectResponse { IsSuccess = false };
            }

            // RestSharp reports status 0 when no HTTP response was received.
            if (result.StatusCode == 0)
            {
                return new ConnectResponse { IsSuccess = false };
            }

            if (result.Data == null)
            {
                return new ConnectResponse { IsSuccess = false };
            }

            // The server's body for an unauthorized answer is cached for a shorter time, so the
            // connection is retried within the hour.
            if (result.StatusCode == HttpStatusCode.Unauthorized)
            {
                PluginContext.AppCache.Add("ConnectResponse", result.Data, DateTimeOffset.Now.AddHours(1));
                return result.Data;
            }

            if (result.IsSuccessStatusCode)
            {
                PluginContext.AppCache.Add("ConnectResponse", result.Data, DateTimeOffset.Now.AddHours(12));
                return result.Data;
            }

            return new ConnectResponse { IsSuccess = false };
        }
    }
}
