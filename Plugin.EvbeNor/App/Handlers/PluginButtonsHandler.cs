/*
 * Adds two buttons to the front application's plugins menu when constructed and removes both on
 * disposal. Each button's callback opens a configuration window through the plugin's view session
 * and passes along the view manager it receives. Any exception raised while opening a window is
 * logged and not rethrown. Both registrations are held in one composite subscription, so a single
 * Dispose call removes them together.
 */
namespace Plugin.EvbeNor.App.Handlers
{
    #region Using Directives

    using System;
    using System.Reactive.Disposables;

    using Plugin.EvbeNor.App.Helpers;
    using Plugin.EvbeNor.App.Wpf.Views.Configs;
    using PluginContext = Plugin.EvbeNor.App.PluginContext;

    using Serilog;

    using Resto.Front.Api;
    using Resto.Front.Api.UI;

    #endregion

    /// <summary> 
    /// Обработчик кнопок
    /// </summary>
    public sealed class PluginButtonsHandler : IDisposable
    {
        /// <summary> 
        /// Кнопка конфигурации 
        /// </summary>
        private string BeInTouchConfigString => CultureHelper.GetCultureString("string_config_beintouch");

        /// <summary>
        /// Unlike the localized caption above, this caption is a fixed literal and does not follow
        /// the culture setting.
        /// </summary>
        private string WebServerConfigString => "Конфигурация веб-сервера";

        /// <summary>
        /// Подписка
        /// </summary>
        private readonly IDisposable _subscription;

        /// <summary> 
        /// Конструктор 
        /// </summary>
        internal PluginButtonsHandler()
        {
            // AddButtonToPluginsMenu returns one disposable per button. Collecting both here lets
            // Dispose undo the two registrations at once. The captions are read at this point, so
            // a later culture change does not rename buttons that already exist.
            _subscription = new CompositeDisposable
            {
                PluginContext.Operations.AddButtonToPluginsMenu(BeInTouchConfigString, OpenBeInTouchConfigurator),
                PluginContext.Operations.AddButtonToPluginsMenu(WebServerConfigString, OpenWebServerConfigurator)
            };
        }

        /// <summary> 
        /// Метод открытия окна конфигурации
        /// </summary>
        private void OpenBeInTouchConfigurator((IViewManager iViewManager, IReceiptPrinter iReceiptPrinter) arg)
        {
            try
            {
                // The view is created inside the factory passed to ShowView. The receipt printer
                // from the callback tuple is not used.
                PluginContext.ViewSession.ShowView(() => new BeInTouchConfiguratorView(arg.iViewManager));

            }
            catch (Exception exception)
            {
                // A failure to open the window is only logged, so the exception does not reach the
                // host's menu callback.
                Log.Error(exception, exception.Message);
            }
        }

        /// <summary> 
        /// Метод открытия окна конфигурации
        /// </summary>
        private void OpenWebServerConfigurator((IViewManager iViewManager, IReceiptPrinter iReceiptPrinter) arg)
        {
            try
            {
                PluginContext.ViewSession.ShowView(() => new WebServerConfiguratorView(arg.iViewManager));
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
            }
        }

        public void Dispose()
        {
            // Removes both plugins-menu buttons registered in the constructor.
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
