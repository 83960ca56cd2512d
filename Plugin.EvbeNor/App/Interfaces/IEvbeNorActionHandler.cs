/*
 * Connect, close and restart contract; startup connects, a token save restarts.
 */
namespace Plugin.EvbeNor.App.Interfaces
{
    public interface IEvbeNorActionHandler
    {
        void Connect();

        void Close();

        void Restart();
    }
}
