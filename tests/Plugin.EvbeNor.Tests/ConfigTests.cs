/*
 * Checks how the plug-in loads its XML configs: a file in the front's configs directory wins, then
 * a base file beside the assembly, then built-in defaults, and whatever is chosen is written back
 * to the configs directory. It also checks that an empty token is read from the current user's
 * registry key and saved back. A third test shows that the cloud's connect answer is fetched once
 * and cached until EvbeNorConnectHelper.ClearConnect. Files beside the assembly and the registry
 * value outlive a run, so the tests that touch them restore them in finally blocks.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Plugin.EvbeNor.App;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Helpers.Config;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    /// <summary>The config files in their load order, the token from the registry, and the BiT connect answer with its cache.</summary>
    public class ConfigTests
    {
        [Fact]
        public void ConfigsDirectoryComesFirstThenTheBaseFileThenDefaultsEachSavedBack()
        {
            var dllDirectory = Path.GetDirectoryName(typeof(PluginContext).Assembly.Location);
            var basePluginPath = Path.Combine(dllDirectory, "base.plugin_config.xml");
            var baseWebPath = Path.Combine(dllDirectory, "base.web_server_config.xml");
            try
            {
                // Written before the run starts so the plug-in's own config is loaded from this
                // base file at startup.
                File.WriteAllText(basePluginPath, "<PluginConfig><OpenDiagnostic>false</OpenDiagnostic></PluginConfig>");
                using (var run = new PluginRun())
                {
                    // at the start: the web server's from the configs directory, the plug-in's from the base file, saved back
                    Assert.Equal(run.Port, PluginContext.WebServerConfig.Port);
                    Assert.False(PluginContext.PluginConfig.OpenDiagnostic);
                    Assert.Contains("<OpenDiagnostic>false</OpenDiagnostic>", File.ReadAllText(Path.Combine(run.ConfigsDirectory, "plugin_config.xml")));

                    var path = Path.Combine(run.ConfigsDirectory, "web_server_config.xml");
                    // A base file does not override a web server config that already exists in the
                    // configs directory.
                    File.WriteAllText(baseWebPath, "<WebServerConfig><Port>1234</Port></WebServerConfig>");
                    Assert.Equal(run.Port, new WebServerConfigHelper().Load().Port);

                    File.Delete(path);
                    // With the configs file gone, the base file's 1234 is used and saved into the
                    // configs directory.
                    Assert.Equal(1234, new WebServerConfigHelper().Load().Port);
                    Assert.Contains("<Port>1234</Port>", File.ReadAllText(path));

                    File.Delete(path);
                    File.Delete(baseWebPath);
                    // With neither file, the default 9002 is used and saved.
                    Assert.Equal(9002, new WebServerConfigHelper().Load().Port);
                    Assert.Contains("<Port>9002</Port>", File.ReadAllText(path));

                    File.WriteAllText(path, "not xml");
                    // A configs file that is not XML does not throw. Load still answers the
                    // default 9002, since the base file is already deleted.
                    Assert.Equal(9002, new WebServerConfigHelper().Load().Port);
                }
            }
            finally
            {
                // Both base files sit beside the test assembly and would be picked up by any later
                // run, so they are removed even when an assertion fails.
                File.Delete(basePluginPath);
                File.Delete(baseWebPath);
            }
        }

        [Fact]
        public void AnEmptyTokenIsReadFromTheRegistryConnectsAndIsSavedBack()
        {
            // Recorded so cleanup deletes only the token value from a key that was already there,
            // and deletes the whole key only when this test created it.
            var existed = Registry.CurrentUser.OpenSubKey(RegistryHelper.PluginKeyPath) != null;
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryHelper.PluginKeyPath))
                {
                    key.SetValue("token", World.Token);
                }

                // The run starts with an empty token, so the token must come from the registry.
                // ConnectionConfig.Enable being true shows that the connect with it worked, and
                // the token is then saved to bit_plugin_config.xml.
                using (var run = new PluginRun(string.Empty))
                {
                    Assert.Equal(World.Token, PluginContext.EvbeNorConfig.Token);
                    Assert.True(PluginContext.ConnectionConfig.Enable);
                    Assert.Contains(World.Token, File.ReadAllText(Path.Combine(run.ConfigsDirectory, "bit_plugin_config.xml")));
                }
            }
            finally
            {
                if (existed)
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(RegistryHelper.PluginKeyPath, true))
                    {
                        key.DeleteValue("token", false);
                    }
                }
                else
                {
                    Registry.CurrentUser.DeleteSubKeyTree(RegistryHelper.PluginKeyPath, false);
                }
            }
        }

        [Fact]
        public void TheConnectAnswerFillsBothConfigsFromOneCachedCallUntilCleared()
        {
            using (var run = new PluginRun())
            {
                // Counts connect requests the cloud received, to tell a cached answer from a fresh
                // call.
                int Connects() => run.Cloud.Received.Count(item => item.Kind == "connect");

                Assert.Equal(1, Connects());
                // Startup makes exactly one connect call, and it reports the run's web server
                // port. Its answer fills both ConnectionConfig (the key) and PosConfig (the wallet
                // and the POS password).
                Assert.Contains($"port={run.Port}", run.Cloud.Received.Single(item => item.Kind == "connect").Text);
                Assert.Equal(run.Cloud.TheRestaurant.Key, PluginContext.ConnectionConfig.Key);
                Assert.Equal(run.Cloud.TheRestaurant.WalletId, PluginContext.PosConfig.WalletId);
                Assert.Equal("pos-secret", PluginContext.PosConfig.Password);

                // The cloud now answers a new restaurant code, but Load keeps the cached 4217 and
                // makes no second connect.
                run.Cloud.TheRestaurant.RestaurantCode = "5555";
                Assert.Equal("4217", new ConnectionConfigHelper().Load().RestaurantCode);
                Assert.Equal(1, Connects());

                // Clearing the cache makes the next Load connect again, take 5555 and save it to
                // connection_config.xml.
                EvbeNorConnectHelper.ClearConnect();
                Assert.Equal("5555", new ConnectionConfigHelper().Load().RestaurantCode);
                Assert.Equal(2, Connects());
                Assert.Contains("5555", File.ReadAllText(Path.Combine(run.ConfigsDirectory, "connection_config.xml")));
            }
        }
    }
}
