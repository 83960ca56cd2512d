using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Plugin.EvbeNor.App;
using Stubs.Clouds;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.EvbeNor.Tests
{
    /// <summary>The stand-ins' world (stubs/world.json) loaded anew for a test, with its own configs directory.</summary>
    public static class World
    {
        /// <summary>
        /// Written into bit_plugin_config.xml by PluginRun and added to requests by Get.
        /// </summary>
        public const string Token = "bit-token-0042";

        public static string WorldPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "world.json");

        /// <summary>
        /// A fresh directory per call, so one test's config files never reach another.
        /// </summary>
        public static string NewConfigsDirectory() => Path.Combine(Path.GetTempPath(), "evbenor-tests", Guid.NewGuid().ToString("N"));

        public static Stubs.Front.Front LoadFront(string configsDirectory = null) =>
            Stubs.Front.Front.Load(WorldPath, configsDirectory ?? NewConfigsDirectory());

        public static int FreePort()
        {
            // Port 0 lets the system choose. Once stopped, the port is free but not held, so
            // another process may take it before it is used.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Waits for what the plug-in does on its own threads.</summary>
        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // Polled every 50 ms. A condition that turns true before the deadline passes the wait.
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out waiting");
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>The plug-in created in the in-memory front as iikoFront creates it, with the world's clouds, a token and a free port.</summary>
    public sealed class PluginRun : IDisposable
    {
        public Stubs.Front.Front Front { get; }

        public BitCloud Cloud => BitCloud.Current;

        public string ConfigsDirectory { get; }

        public int Port { get; }

        public EvbeNorPlugin Plugin { get; }

        /// <summary>
        /// Every run resets static PluginContext state and BitCloud.Current, which is why parallel
        /// tests are turned off for the assembly.
        /// </summary>
        public PluginRun(string token = World.Token, string configsDirectory = null)
        {
            ConfigsDirectory = configsDirectory ?? World.NewConfigsDirectory();
            Directory.CreateDirectory(ConfigsDirectory);
            Port = World.FreePort();
            // The config files are written before the front loads and the plug-in starts, so the
            // plug-in reads this token and port when it starts.
            File.WriteAllText(Path.Combine(ConfigsDirectory, "bit_plugin_config.xml"), $"<EvbeNorConfig><Token>{token}</Token></EvbeNorConfig>");
            File.WriteAllText(Path.Combine(ConfigsDirectory, "web_server_config.xml"), $"<WebServerConfig><Port>{Port}</Port></WebServerConfig>");
            Front = World.LoadFront(ConfigsDirectory);
            // Reloaded per run, so the clouds' records and balances start fresh.
            Clouds.Load(World.WorldPath);
            Plugin = new EvbeNorPlugin();
        }

        /// <summary>A GET request to the plug-in's web server; the token is added unless the query has one.</summary>
        public (HttpStatusCode Status, string Body) Get(string pathAndQuery, bool withToken = true)
        {
            // A query that already has a token keeps it, so tests can send a wrong one.
            if (withToken && !pathAndQuery.Contains("token="))
            {
                pathAndQuery += (pathAndQuery.Contains("?") ? "&" : "?") + "token=" + World.Token;
            }

            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                var response = client.GetAsync($"http://127.0.0.1:{Port}{pathAndQuery}").Result;
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>The order's external data under a key, as the front keeps it; null when none.</summary>
        public string ExternalData(Guid orderId, string key) =>
            Front.GetExternalData(orderId).TryGetValue(key, out var value) ? value : null;

        /// <summary>The cloud's record of the plug-in's reply to a cable transaction.</summary>
        public BitCloud.ReceivedItem Reply(Guid transactionId) =>
            Cloud.Received.Single(item => item.TransactionId == transactionId);

        /// <summary>
        /// Disposing the plug-in closes its port. The configs directory is left on disk.
        /// </summary>
        public void Dispose() => Plugin.Dispose();
    }
}
