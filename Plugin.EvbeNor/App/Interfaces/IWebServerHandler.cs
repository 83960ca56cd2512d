/*
 * Start, stop and restart contract for a server on a given port.
 */
namespace Plugin.EvbeNor.App.Interfaces
{
    public interface IWebServerHandler
    {
        void Start(int port);

        void Stop();

        void Restart(int port);
    }
}
