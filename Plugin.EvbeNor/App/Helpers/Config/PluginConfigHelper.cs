/*
 * Binds PluginConfig to its user and base XML file names and to its default, relying entirely on
 * the shared loading and saving in BaseConfigLoader.
 */
using Plugin.EvbeNor.App.Models.Config;

namespace Plugin.EvbeNor.App.Helpers.Config
{
    internal class PluginConfigHelper : BaseConfigLoader<PluginConfig>
    {
        protected override string BaseConfigFileName => "base.plugin_config.xml";

        protected override string ConfigFileName => "plugin_config.xml";

        protected override PluginConfig GetDefaultConfig()
        {
            return PluginConfig.Default;
        }
    }
}
