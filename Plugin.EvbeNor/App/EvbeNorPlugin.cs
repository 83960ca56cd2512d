/*
 * Starts and stops the plugin. The constructor sets up Serilog, fills PluginContext, starts the
 * web server, connects the action handler and creates handlers and workers, pushing each
 * disposable onto one stack. The server start, the connection and each handler are wrapped, so a
 * failure there is logged and startup goes on. Dispose stops the server, then disposes the stack
 * in reverse order and flushes the log.
 */
#region using

using System;
using System.Collections.Generic;
using Plugin.EvbeNor.App.Handlers;
using Plugin.Extension;
using Resto.Front.Api;
using Serilog;

#endregion

namespace Plugin.EvbeNor.App
{
    /// <summary>
    ///     Плагин BeInTouch для iikoFront: создается фронтом при запуске
    /// </summary>
    public sealed class EvbeNorPlugin : IFrontPlugin
    {
        /// <summary>
        /// Last in, first out, so Dispose releases the most recently started item first.
        /// </summary>
        private readonly Stack<IDisposable> _subscriptions = new Stack<IDisposable>();

        public EvbeNorPlugin()
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Destructure.ByTransforming<Models.PosConfig>(config => new { config.LoadedWalletId, config.DemoWalletId, config.DepositWalletId, config.CredentialsString, config.IsEnabled, config.Address, config.Port, config.Login }) // the POS password stays out of the log
                .WriteTo.IikoSink()
                .CreateLogger();

            Log.Information("Запуск плагина {PluginName} {Version}", Consts.PluginName, Consts.ReleaseVersion);

            // Must run before the steps below, because the port, WebServerHandler and
            // ActionHandler used here are all set by it.
            PluginContext.Initialize();

            try
            {
                PluginContext.WebServerHandler.Start(PluginContext.WebServerConfig.Port);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось запустить веб-сервер на порту {Port}: {ErrorMessage}", PluginContext.WebServerConfig.Port, ex.Message);
            }

            try
            {
                // Pushed before Connect, so a handler whose Connect throws is still disposed in
                // Dispose; if the cast fails, nothing is pushed and Connect is skipped.
                _subscriptions.Push((IDisposable)PluginContext.ActionHandler);
                PluginContext.ActionHandler.Connect();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось подключиться к BiT: {ErrorMessage}", ex.Message);
            }

            StartHandler(nameof(CafeSessionHandler), () => new CafeSessionHandler());
            StartHandler(nameof(DiagnosticsMenuAppHandler), () => new DiagnosticsMenuAppHandler());
            StartHandler(nameof(NavigatingScreenHandler), () => new NavigatingScreenHandler());
            StartHandler(nameof(OrderChangedHandler), () => new OrderChangedHandler());
            StartHandler(nameof(PluginButtonsHandler), () => new PluginButtonsHandler());

            Workers.Workers.Initialize(_subscriptions);

            Log.Information("Плагин {PluginName} запущен", Consts.PluginName);
        }

        /// <summary>
        /// The factory runs inside the try, so a constructor that throws is logged and nothing is
        /// pushed for it.
        /// </summary>
        private void StartHandler(string name, Func<IDisposable> create)
        {
            try
            {
                _subscriptions.Push(create());
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось запустить {HandlerName}: {ErrorMessage}", name, ex.Message);
            }
        }

        public void Dispose()
        {
            try
            {
                PluginContext.WebServerHandler?.Stop();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось остановить веб-сервер: {ErrorMessage}", ex.Message);
            }

            // Each Dispose has its own try, so one failing item does not leave the rest
            // undisposed.
            while (_subscriptions.Count > 0)
            {
                try
                {
                    _subscriptions.Pop().Dispose();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, ex.Message);
                }
            }

            Log.Information("Плагин {PluginName} остановлен", Consts.PluginName);
            // Called last, so the stop message above is still written.
            Log.CloseAndFlush();
        }
    }
}
