/*
 * Member-less interface; implementing types gain no required members.
 */
namespace Plugin.EvbeNor.App.Interfaces
{
    public interface IPluginConfig
    {
    }
}
