/*
 * Fires when the front navigates to the payment screen and adds a bonus-points payment to eligible
 * orders. Delivery orders, orders without a customer, and orders that fail CheckWithBonuses are
 * left alone. For the rest, existing payments of the bonus type are deleted in one edit session.
 * The points reserve is then read, lowered to a fresh calculation if that is smaller, and added as
 * a new payment in a second edit session. Every failure is logged and swallowed, so navigation to
 * the payment screen is never blocked by this handler.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using JetBrains.Annotations;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Extensions.Order;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    /// <inheritdoc />
    /// <summary>
    ///     Обработчик навигации по окнам бэк-офиса
    /// </summary>
    [UsedImplicitly]
    public class NavigatingScreenHandler : IDisposable
    {
        private readonly IDisposable _subscriptions;

        internal NavigatingScreenHandler()
        {
            var subscriptions = new CompositeDisposable();
            subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(OnNavigatingToPaymentScreen));
            _subscriptions = subscriptions;
        }

        internal void OnNavigatingToPaymentScreen((Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.IOperationService operationService, Resto.Front.Api.UI.IViewManager viewManager, Resto.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext operationContext) arg)
        {
            try
            {
                if (arg.order is Resto.Front.Api.Data.Orders.IDeliveryOrder)
                    return;

                if (arg.order.GetCustomer(arg.operationService) == null) return;

                if (arg.order.CheckWithBonuses() == false) return;

                // If no bonus payment type is configured, the .Id access below throws and the
                // outer catch logs it.
                var iikoCard = PluginContext.Operations.GetBonusPaymentType();
                TryDeleteBonuses(arg.order, iikoCard.Id, arg.operationService);
                var sum = GetActualPointsReserve(arg.order, arg.operationService);
                if (sum <= 0)
                {
                    Log.Information("Оплата баллами не была добавлена так как расчет суммы баллов составил: {CurrentSum}", sum);
                    return;
                }

                // Checks the current order version after the deletion above. If a bonus payment
                // survived a failed delete, no duplicate is added.
                if (arg.order.TryGetCurrentVersion()?.Payments.Any(item => item.Type.Id == iikoCard.Id) == true)
                {
                    Log.Information("Оплата баллами не была добавлена, так как в заказе {OrderNum}:{OrderId} уже добавлен этот тип оплаты.", arg.order.Number, arg.order.Id);
                    return;
                }

                // If AddPaymentItem rejects the amount with ArgumentOutOfRangeException, it is
                // retried truncated toward zero: 123.75 becomes 123. A value beyond the int range
                // makes the cast throw OverflowException, which the outer catch logs.
                try
                {
                    AddBonusType(arg.order, sum, iikoCard, arg.operationService);
                }
                catch (ArgumentOutOfRangeException)
                {
                    AddBonusType(arg.order, (int)sum, iikoCard, arg.operationService);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        private void TryDeleteBonuses(Resto.Front.Api.Data.Orders.IOrder order, Guid paymentTypeId, Resto.Front.Api.IOperationService operationService)
        {
            try
            {
                if (order.Payments.Any(item => item.Type.Id == paymentTypeId))
                {
                    var editSession = operationService.CreateEditSession();
                    // ToList copies the matching items first. All deletions are queued in one
                    // session and submitted once.
                    order.Payments.Where(item => item.Type.Id == paymentTypeId).ToList().ForEach(item => { editSession.DeletePaymentItem(item, order); });
                    operationService.SubmitChanges(editSession, PluginContext.Credentials);
                }
            }
            catch (Exception ex)
            {
                // A failed deletion is logged at Information level and swallowed, and the caller
                // goes on to compute the reserve.
                Log.Information("Попытка удаления бонусов закончилась ошибкой: {ErrorMessage}", ex.Message);
            }
        }

        /// <summary>
        /// Returns the smaller of the stored reserve (null counts as 0) and a fresh calculation,
        /// and writes the value back only when it goes down. Stored 500 and calculated 300 gives
        /// 300 and stores it; stored 200 and calculated 350 gives 200 unchanged. With no stored
        /// value the result is 0, so the caller adds no payment.
        /// </summary>
        private decimal GetActualPointsReserve(Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.IOperationService operation)
        {
            var currentSum = order.GetPointsReserve() ?? 0;
            var newSum = order.CalcPointsReserve(operation, PluginContext.GuestClient, PluginContext.PosConfig);
            if (newSum < currentSum)
            {
                order.SetPointsReserve(newSum, operation);
                return newSum;
            }

            return currentSum;
        }

        private void AddBonusType(Resto.Front.Api.Data.Orders.IOrder order, decimal sum, Resto.Front.Api.Data.Payments.IPaymentType iikoCard, Resto.Front.Api.IOperationService operation)
        {
            // The credential is the customer's main phone number, or null if none is marked as
            // main.
            var value = new Resto.Front.Api.Data.Payments.IikoCard51PaymentItemAdditionalData
            {
                Credential = order.GetCustomer(operation).Phones.FirstOrDefault(item => item.IsMain)?.Value,
                SearchScope = Resto.Front.Api.Data.Payments.IikoCard51SearchScope.DMC
            };
            // The order is reloaded because the earlier submit may have made the passed object
            // stale. If there is no current version, nothing is added.
            order = order.TryGetCurrentVersion();
            if (order == null) return;
            var editSession = operation.CreateEditSession();
            editSession.AddPaymentItem(sum, value, iikoCard, order);
            operation.SubmitChanges(editSession, PluginContext.Credentials);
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
        ~NavigatingScreenHandler()
        {
            Dispose(false);
        }

        #endregion
    }
}
