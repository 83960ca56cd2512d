/*
 * Opens each plugin window on a new background STA thread that runs its own WPF dispatcher until
 * the window closes, so windows do not depend on the caller's thread. Binding converters are
 * registered once, before the first window is built.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Plugin.EvbeNor.App.Wpf.Converters;
using ReactiveUI;
using Serilog;
using Splat;

namespace Plugin.EvbeNor.App.Wpf
{
    /// <summary>
    ///     Показ окон плагина: каждое окно на своём STA-потоке со своим диспетчером
    /// </summary>
    public class ViewSession
    {
        private static readonly object ConvertersLock = new object();
        private static bool _convertersRegistered;

        public void ShowView(Func<Window> factory)
        {
            try
            {
                RegisterConverters();

                var thread = new Thread(() => RunView(factory))
                {
                    IsBackground = true,
                    Name = "Plugin.EvbeNor view"
                };
                // WPF requires STA, and the apartment must be set before Start.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch (Exception e)
            {
                Log.Error(e, "Не удалось открыть окно: {ErrorMessage}", e.Message);
            }
        }

        private static void RunView(Func<Window> factory)
        {
            try
            {
                var window = factory();
                // Closing the window shuts down its dispatcher, which ends Dispatcher.Run and lets
                // the thread exit.
                window.Closed += (sender, args) => window.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                window.Show();
                Dispatcher.Run();
            }
            catch (Exception e)
            {
                Log.Error(e, "Ошибка окна плагина: {ErrorMessage}", e.Message);
                Dispatcher.CurrentDispatcher.InvokeShutdown();
            }
        }

        private static void RegisterConverters()
        {
            // The lock and flag make concurrent first calls register only once; otherwise every
            // window would add another copy of each converter.
            lock (ConvertersLock)
            {
                if (_convertersRegistered)
                {
                    return;
                }

                Locator.CurrentMutable.RegisterConstant(new NullStringToTrueConverter(), typeof(IBindingTypeConverter));
                Locator.CurrentMutable.RegisterConstant(new NullStringToVisibilityConverter(), typeof(IBindingTypeConverter));
                Locator.CurrentMutable.RegisterConstant(new VisibilityToBoolConverter(), typeof(IBindingTypeConverter));
                _convertersRegistered = true;
            }
        }
    }
}
