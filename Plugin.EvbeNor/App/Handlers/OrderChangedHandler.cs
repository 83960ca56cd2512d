/*
 * Subscribes to five order notifications and keeps them in one composite disposable, which Restart
 * tears down and rebuilds. Before billing, payment limits of non-delivery orders are updated on a
 * background task. Deleting or storning an order clears its parent-id cache and, when the
 * connection is enabled, deletes the order and any storned original through OrdersClient. Ids
 * deleted successfully are recorded in DeletedOrdersIds. Splitting across cash registers stamps
 * the parent's id on the parent and each child. Bill cheque printing returns a footer with a QR
 * link and a manual code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Xml.Linq;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Extensions.Order;
using Plugin.EvbeNor.App.Models;
using Resto.Front.Api.Data.Cheques;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    /// <summary>
    ///     Обработчик изменения заказа
    /// </summary>
    public class OrderChangedHandler : IDisposable
    {
        /// <summary>
        /// Several delete tasks can add ids at the same time, and List is not thread-safe, so every
        /// write takes a lock on the list itself.
        /// </summary>
        private readonly List<Guid> DeletedOrdersIds = new List<Guid>();
        /// <summary>
        /// Not readonly because Restart replaces it.
        /// </summary>
        private IDisposable _subscriptions;

        internal OrderChangedHandler()
        {
            SetUp();
        }

        /// <summary>
        ///     Переподписываем обработчки событий
        /// </summary>
        public void Restart()
        {
            // The old subscriptions are disposed before SetUp so no handler is subscribed twice.
            // Setting the field to null means Dispose stays harmless if SetUp throws.
            _subscriptions?.Dispose();
            _subscriptions = null;
            SetUp();
        }

        private void SetUp()
        {
            var subscriptions = new CompositeDisposable();

            subscriptions.Add(PluginContext.Notifications.BeforeOrderBill.Subscribe(OnBeforeOrderBill));
            subscriptions.Add(PluginContext.Notifications.BillChequePrinting.Subscribe(OnBillChequePrinting));
            subscriptions.Add(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OnOrderSplitByCashRegisters));
            // Storno reports the storning order. Both notifications lead to the same deletion
            // routine.
            subscriptions.Add(PluginContext.Notifications.OrderStorned.Subscribe((arg) => OnDeleteOrder(arg.storningOrder)));
            subscriptions.Add(PluginContext.Notifications.BeforeDeleteOrder.Subscribe(arg => OnDeleteOrder(arg.order)));
            _subscriptions = subscriptions;
        }

        /// <summary>
        ///     Обработчик события Оплата
        /// </summary>
        private void OnBeforeOrderBill((Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Security.IUser user, Resto.Front.Api.IOperationService operationService, Resto.Front.Api.UI.IViewManager viewManager) arg)
        {
            try
            {
                OnBeforeOrderBill(arg.order, arg.operationService);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnBeforeOrderBill), e.Message);
            }
        }

        /// <summary>
        ///     Обработчик события Оплата
        /// </summary>
        private void OnBeforeOrderBill(Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.IOperationService os)
        {
            // When the connection is disabled, or the order is a delivery order, limits are not
            // updated.
            if (PluginContext.ConnectionConfig.Enable == false) return;

            if (!(order is Resto.Front.Api.Data.Orders.IDeliveryOrder))
                Task.Run(() =>
                {
                    try
                    {
                        order.UpdatePaymentLimits(PluginContext.GuestClient, PluginContext.PosConfig, os);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, e.Message);
                    }
                });
        }

        /// <summary>
        ///     Обработчик события Удаения заказа
        /// </summary>
        private void OnDeleteOrder(Resto.Front.Api.Data.Orders.IOrder order)
        {
            Task.Run(() =>
            {
                try
                {
                    // The local parent-id cache is cleared before the Enable check, so it is
                    // cleaned even when the connection is disabled.
                    order.ClearParentIdCache();

                    if (PluginContext.ConnectionConfig.Enable == false) return;

                    // For a storno order whose StornedOrderId points to an original order, the
                    // storno order is deleted first and then the original. A failed deletion is
                    // neither logged nor retried here.
                    var ordersToDelete = new List<Guid> {order.Id};

                    if (order.StornedOrderId.HasValue)
                    {
                        ordersToDelete.Add(order.StornedOrderId.Value);
                    }

                    ordersToDelete.ForEach(orderId =>
                    {
                        var res = PluginContext.OrdersClient.DeleteOrder(orderId);
                        if (res.IsSuccessful)
                        {
                            lock (DeletedOrdersIds) DeletedOrdersIds.Add(orderId);
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnDeleteOrder), e.Message);
                }
            });
        }

        /// <summary>
        ///     Обработчик события Разделения заказа по нескольким кассам
        /// </summary>
        private void OnOrderSplitByCashRegisters((Resto.Front.Api.Data.Orders.IOrder parentOrder, Guid[] childOrderIds, Resto.Front.Api.Data.Security.IUser executiveUser) arg)
        {
            Task.Run(() =>
            {
                try
                {
                    OnOrderSplitByCashRegisters(arg.parentOrder, arg.childOrderIds);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnOrderSplitByCashRegisters), e.Message);
                }
            });
        }

        /// <summary>
        ///     Обработчик события Разделения заказа по нескольким кассам
        /// </summary>
        private void OnOrderSplitByCashRegisters(Resto.Front.Api.Data.Orders.IOrder parentOrder, Guid[] childOrderIds)
        {
            Log.Information("Заказ {ParentOrderNum}:{ParentOrderId} был разделен на {ChildOrderIds}", parentOrder.Number, parentOrder.Id, childOrderIds);
            // The parent gets its own id as parent id, so the parent and all children share one
            // value. Children are addressed by id only, since the notification supplies only ids.
            parentOrder.SetParentId(parentOrder.Id);
            foreach (var childOrderId in childOrderIds)
            {
                childOrderId.SetParentId(parentOrder.Id);
            }
        }

        /// <summary>
        ///     Обработчик события Печать пречека
        /// </summary>
        private BillCheque OnBillChequePrinting(Guid orderId)
        {
            try
            {
                // Single throws if the id matches no order or several orders. The catch below then
                // prints the cheque without a footer.
                var order = PluginContext.Operations.GetOrders().Single(item => item.Id == orderId);
                if (order is Resto.Front.Api.Data.Orders.IDeliveryOrder)
                {
                    return new BillCheque();
                }

                // Orders with any customer attached get no QR footer. A null CustomerIds counts as
                // no customers.
                if (order.CustomerIds?.Any() == true)
                {
                    return new BillCheque();
                }

                return OnBillChequePrinting(order);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnBillChequePrinting), e.Message);
                return new BillCheque();
            }
        }

        /// <summary>
        ///     Печать пречека
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private BillCheque OnBillChequePrinting(Resto.Front.Api.Data.Orders.IOrder order)
        {
            if (PluginContext.ConnectionConfig.Enable == false) return new BillCheque();

            var code = order.GetOrderCode();
            // Without an order code, no QR footer is printed.
            if (string.IsNullOrWhiteSpace(code)) return new BillCheque();

            // Without a join URL, the footer is an empty doc element rather than null.
            if (string.IsNullOrWhiteSpace(PluginContext.ConnectionConfig.JoinUsUrl))
            {
                return new BillCheque {AfterFooter = new XElement("doc")};
            }

            // Example: restaurant code R1 and order code 123 give the QR query order_code=R1123
            // and the manual code R1#123. The query string is inserted without URL encoding.
            var qrCode = $"{PluginContext.ConnectionConfig.RestaurantCode}{code}";
            var manually = $"{PluginContext.ConnectionConfig.RestaurantCode}#{code}";

            var uri = new UriBuilder(PluginContext.ConnectionConfig.JoinUsUrl)
            {
                Query = "order_code=" + qrCode
            };
            // Builds the footer in cheque markup: two text lines, a QR code of the link, an np
            // element, then the manual code in f2 and a warning to use the code before paying.
            var afterFooter = new XElement("doc");

            afterFooter.Add(new XElement("center",
                                         new XElement("f0", "Для получения бонусов")));
            afterFooter.Add(new XElement("center",
                                         new XElement("f0", "Отсканируйте QR-код")));
            afterFooter.Add(new XElement("qrcode",
                                         new XAttribute("size", "medium"),
                                         new XAttribute("correction", "medium"), uri.Uri.ToString()));
            afterFooter.Add(new XElement("np"));
            afterFooter.Add(new XElement("center",
                                         new XElement("f0", "Или введите код вручную")));
            afterFooter.Add(new XElement("center",
                                         new XElement("f2", manually)));
            afterFooter.Add(new XElement("center",
                                         new XElement("f0", "ВАЖНО: используйте код до оплаты заказа")));

            return new BillCheque
            {
                AfterFooter = afterFooter
            };
        }

        /// <summary>
        ///     Обработчик исключений
        /// </summary>
        /// <param name="exception"></param>
        private void OnError(Exception exception)
        {
            try
            {
                Log.Error(exception, exception.Message);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnError), e.Message);
            }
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
            // Only the explicit Dispose() call releases the subscriptions; the finalizer path
            // leaves them alone.
            if (disposing)
                _subscriptions?.Dispose();
        }

        /// <summary>
        ///     Деструктор
        /// </summary>
        ~OrderChangedHandler()
        {
            Dispose(false);
        }

        #endregion
    }
}
