/*
 * Clears old entries from the plugin's blob cache each time the cafe session closes. The
 * subscription to the closing notification is created in the constructor and kept in a composite
 * disposable. Dispose releases it; the finalizer path leaves it alone. The cleanup runs on a
 * background task, so the closing notification returns without waiting for it.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Plugin.EvbeNor.App.Extensions.Order;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    // ReSharper disable once ClassNeverInstantiated.Global
    /// <inheritdoc />
    /// <summary>
    ///     Обработчик закрытия сессии
    /// </summary>
    public class CafeSessionHandler : IDisposable
    {
        private readonly IDisposable _subscriptions;
        /// <summary>
        /// Age limit passed to CacheClearOldData on every session close; fixed at seven days in the
        /// constructor.
        /// </summary>
        private readonly TimeSpan _staleThreshold;

        /// <summary>
        ///     Конструктор
        /// </summary>
        public CafeSessionHandler()
        {
            _staleThreshold = TimeSpan.FromDays(7);
            var subscriptions = new CompositeDisposable();
            subscriptions.Add(PluginContext.Notifications.CafeSessionClosing
                                           .Subscribe(arg => OnCafeSessionClosing(arg.receiptPrinter, arg.vm)));
            _subscriptions = subscriptions;
        }

        /// <summary>
        ///     Обработчик события "Закрытие смены"
        /// </summary>
        private void OnCafeSessionClosing(Resto.Front.Api.IReceiptPrinter receiptPrinter, Resto.Front.Api.UI.IViewManager vm)
        {
            // Task.Run returns at once, so the session close never waits for the cache cleanup.
            // Because nothing awaits the task, the catch below is the only place its errors are
            // seen.
            Task.Run(() =>
            {
                try
                {
                    PluginContext.BlobCache.CacheClearOldData(_staleThreshold);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnCafeSessionClosing), e.Message);
                }
            });
        }

        #region IDisposable Support

        /// <summary>
        ///     Вызываем очистку ресурсов
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Очистить ресурсы
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose() call releases the subscription. When called from the
            // finalizer, the managed subscription objects are not touched, because they may
            // already have been finalized.
            if (disposing)
                _subscriptions?.Dispose();
        }

        /// <summary>
        ///     Деструктор
        /// </summary>
        ~CafeSessionHandler()
        {
            Dispose(false);
        }

        #endregion
    }
}
