// Stand-in for the iikoFront API (Resto.Front.Api): the plug-in's entry points that the host fills.
using System;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }

        public static INotificationService Notifications { get; set; }

        public static ILog Log { get; set; }

        public static IIntegrationService Integration { get; set; }
    }

    public interface ILog
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);

        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
    }
}
