/*
 * Starts the plug-in through PluginRun and checks its configs, connection, log and web server. It
 * then restarts the plug-in with an unknown token over the same configs.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Plugin.EvbeNor.App;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsConnectedServesItsPortAndClosesItOnDispose()
        {
            int port;
            using (var run = new PluginRun())
            {
                port = run.Port;
                // PluginRun writes only the token and port files, so the other three must come
                // from the plug-in's start.
                foreach (var file in new[] { "plugin_config.xml", "web_server_config.xml", "bit_plugin_config.xml", "connection_config.xml", "pos_config.xml" })
                {
                    Assert.True(File.Exists(Path.Combine(run.ConfigsDirectory, file)), file);
                }

                Assert.True(PluginContext.ConnectionConfig.Enable);
                Assert.Equal("4217", PluginContext.ConnectionConfig.RestaurantCode);
                Assert.Equal("pos-4217", PluginContext.PosConfig.Login);
                Assert.DoesNotContain(run.Front.LogLines, line => line.Contains("pos-secret"));
                Assert.Equal(HttpStatusCode.OK, run.Get("/orders").Status);
            }

            // Once the run is disposed, nothing listens on the port any more, so a connection
            // attempt fails.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }

        [Fact]
        public void AnUnknownTokenDisablesTheConnectionAndTheServerRefuses()
        {
            string configs;
            using (var connected = new PluginRun())
            {
                // The first run leaves its configs here. The second run rewrites only the token
                // and port files in them.
                configs = connected.ConfigsDirectory;
            }

            using (var run = new PluginRun("unknown-token", configs))
            {
                Assert.False(PluginContext.ConnectionConfig.Enable);
                Assert.Equal(HttpStatusCode.Forbidden, run.Get("/orders?token=unknown-token", false).Status);
            }
        }
    }
}
