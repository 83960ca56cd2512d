/*
 * Computes and stores the points reserve for an order. Payment limits are refreshed from POS
 * first, then the reserve is the smaller of the guest balance and the main payment limit; the
 * chosen sum is kept in the order's external data.
 */
using System;
using Clients.IikoCard.Pos.Interfaces;
using Plugin.EvbeNor.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    public static class OrderPointsReserveExtensions
    {
        private const string PointsReserveKey = "PointsReserve";

        /// <summary>
        /// Обновить лимиты оплаты заказа из POS и вычислить резерв баллов: меньшее из баланса гостя и лимита оплаты.
        /// </summary>
        public static decimal CalcPointsReserve(this IOrder order, IOperationService operation, IGuestClient guestClient, IPosConfig posConfig)
        {
            // The refreshed order replaces the argument, and a null result ends the calculation
            // with a reserve of 0.
            order = order.UpdatePaymentLimits(guestClient, posConfig, operation);
            if (order is null)
            {
                return 0;
            }

            var guestBalance = order.GetGuestBalance();
            var maxSum = order.GetMainPaymentLimit()?.MaxSum ?? 0;
            // Example: a balance of 500 and a MaxSum of 300 give 300; a missing main limit gives 0
            // whatever the balance.
            return Math.Min(guestBalance, maxSum);
        }

        public static IOrder SetPointsReserve(this IOrder order, decimal sum, IOperationService operation)
        {
            return order.TrySetExternalData(PointsReserveKey, sum, operation);
        }

        public static decimal? GetPointsReserve(this IOrder order)
        {
            try
            {
                return order.GetExternalData<decimal?>(PointsReserveKey, PluginContext.Operations);
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
                return null;
            }
        }
    }
}
