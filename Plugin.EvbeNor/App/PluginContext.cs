/*
 * Static hub that the rest of the plugin reads. It forwards front API services from
 * Resto.Front.Api.PluginContext, holds caches and configs set once by Initialize, and builds
 * clients anew on every property read from the config current at that moment. Initialize must run
 * before the client properties or the Ninject binding are used, since both dereference the configs
 * it loads. The window session is created lazily under a lock.
 */
#region using

using Akavache;
using Clients.EvbeNor;
using Clients.EvbeNor.Interfaces;
using Clients.IikoCard.Pos;
using Clients.IikoCard.Pos.Interfaces;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Ninject;
using Plugin.EvbeNor.App.Handlers;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Interfaces;
using Plugin.EvbeNor.App.Models;
using Plugin.EvbeNor.App.Models.Config;
using Plugin.Extension;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

#endregion

namespace Plugin.EvbeNor.App
{
    /// <summary>
    ///     Контекст плагина: сервисы фронта, конфигурации, клиенты, кэши и обработчики
    /// </summary>
    public static class PluginContext
    {
        private static readonly object ViewSessionLock = new object();
        private static object _viewSession;

        public static IOperationService Operations => Resto.Front.Api.PluginContext.Operations;

        public static INotificationService Notifications => Resto.Front.Api.PluginContext.Notifications;

        public static ILog Log => Resto.Front.Api.PluginContext.Log;

        public static IIntegrationService Integration => Resto.Front.Api.PluginContext.Integration;

        public static PluginConfig PluginConfig { get; internal set; }

        public static WebServerConfig WebServerConfig { get; internal set; }

        public static EvbeNorConfig EvbeNorConfig { get; internal set; }

        public static ConnectionConfig ConnectionConfig { get; internal set; }

        public static PosConfig PosConfig { get; internal set; }

        /// <summary>
        /// Each read builds a new client from the current EvbeNorConfig, so a changed config takes
        /// effect on the next read.
        /// </summary>
        public static BitAuthClient BitAuthClient => new BitAuthClient(EvbeNorConfig.ToEvbeNorSettings());

        public static OrdersClient OrdersClient => new OrdersClient(EvbeNorConfig.ToEvbeNorSettings());

        /// <summary>
        /// Like the BiT clients, each POS client is built anew from PosConfig on every read.
        /// </summary>
        public static PosAuthClient PosAuthClient => new PosAuthClient(PosConfig.ToAuthenticateData());

        public static IGuestClient GuestClient => new GuestClient(PosConfig.ToAuthenticateData());

        public static PaymentClient PaymentClient => new PaymentClient(PosConfig.ToAuthenticateData());

        public static IAppCache AppCache { get; internal set; }

        public static IBlobCache BlobCache { get; internal set; }

        public static IKernel Kernel { get; internal set; }

        /// <summary>
        /// Each read authenticates again through Operations.AuthenticateByPin; the credentials are
        /// not cached.
        /// </summary>
        public static ICredentials Credentials => Operations.AuthenticateByPin(Consts.IikoUserPin);

        public static RegistryHelper Registry { get; internal set; }

        /// <summary>
        ///     Создается при первом обращении: WPF нужен только окнам
        /// </summary>
        public static Wpf.ViewSession ViewSession
        {
            get
            {
                lock (ViewSessionLock)
                {
                    // The first call creates the session, and every later call returns that same
                    // instance.
                    return (Wpf.ViewSession)(_viewSession ?? (_viewSession = new Wpf.ViewSession()));
                }
            }
        }

        public static IWebServerHandler WebServerHandler { get; internal set; }

        public static IEvbeNorActionHandler ActionHandler { get; internal set; }

        /// <summary>
        ///     Заполнить контекст: кэши, конфигурации в порядке их загрузки, обработчики
        /// </summary>
        internal static void Initialize()
        {
            Registry = new RegistryHelper();
            AppCache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
            // Akavache's in-memory cache, so nothing in it survives a restart.
            BlobCache = new InMemoryBlobCache();
            Kernel = new StandardKernel();
            // The lambda reads EvbeNorConfig at each resolve, not at bind time, so binding before
            // the config is loaded is fine. With no scope given, Ninject builds a new client per
            // resolve.
            Kernel.Bind<IActionClient>().ToMethod(ctx => new ActionClient(EvbeNorConfig.ToEvbeNorSettings()));

            PluginConfig = new PluginConfigHelper().Load();
            WebServerConfig = new WebServerConfigHelper().Load();
            EvbeNorConfig = new EvbeNorConfigHelper().Load(Consts.ReleaseType);
            ConnectionConfig = new ConnectionConfigHelper().Load();
            PosConfig = new PosConfigHelper().Load();

            // Only constructed here; EvbeNorPlugin starts the server and connects the action
            // handler.
            WebServerHandler = new WebServerHandler();
            ActionHandler = new EvbeNorActionHandler();
        }
    }
}
