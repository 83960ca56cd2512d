/*
 * Builds the outgoing order models from front orders, filling in the bill code, the bonus-spend
 * flag and the payment limit. Each field comes through a wrapper that logs any exception and falls
 * back to a default instead of throwing. When a client is given, regular orders also get that
 * guest and their first phone number; delivery orders use a separate model that has neither.
 */
using System;
using System.Linq;
using Clients.EvbeNor.Models;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    using Resto.Front.Api.Data.Brd;

    public static class OrderBitExtensions
    {
        /// <summary>
        /// An empty string stands in both for a blank code, which delivery orders produce, and for
        /// any failure.
        /// </summary>
        private static string GetBillCode(this IOrder order)
        {
            try
            {
                var code = order.GetOrderCode();
                if (!string.IsNullOrWhiteSpace(code)) return code;
                return string.Empty;
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
                return string.Empty;
            }
        }

        private static bool GetIsBonusesSpend(this IOrder order)
        {
            try
            {
                return order.CheckWithBonuses();
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
                return false;
            }
        }

        /// <summary>
        /// The max sum comes from the stored points reserve when it is positive, otherwise from the
        /// main payment limit. A missing reserve falls back to 0.1, which is positive and so wins.
        /// For example, a reserve of 0 with a main limit of 250 gives 250, while a failure gives 0
        /// for both max and min.
        /// </summary>
        public static PaymentLimit GetPaymentLimit(this IOrder order)
        {
            try
            {
                decimal maxSum;

                var calculatedPointsReserve = order.GetPointsReserve() ?? 0.1M;
                if (calculatedPointsReserve > 0)
                {
                    maxSum = calculatedPointsReserve;
                }
                else
                {
                    maxSum = order.GetMainPaymentLimit()?.MaxSum ?? 0.1M;
                }

                return new PaymentLimit { MaxSum = maxSum, MinSum = 0 };
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
                return new PaymentLimit { MaxSum = 0, MinSum = 0 };
            }
        }

        public static Clients.EvbeNor.Models.Order ToBitOrder(this IOrder order, IClient client)
        {
            var bitOrder = new Clients.EvbeNor.Models.Order(order)
            {
                BillCode = order.GetBillCode(),
                IsBonusesSpend = order.GetIsBonusesSpend(),
                PaymentLimit = order.GetPaymentLimit(),
            };

            try
            {
                // Delivery orders and orders without a client get no client or phone data.
                if (order is IDeliveryOrder || client == null)
                {
                    return bitOrder;
                }

                bitOrder.Client = client;
                // Takes the client's first phone number, or an empty string when the client has no
                // phones.
                bitOrder.Phone = client.Phones?.FirstOrDefault()?.Value ?? string.Empty;
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
            }

            return bitOrder;
        }

        public static DeliveryOrder ToBitDeliveryOrder(this IDeliveryOrder order)
        {
            var bitOrder = new DeliveryOrder(order)
            {
                BillCode = order.GetBillCode(),
                IsBonusesSpend = order.GetIsBonusesSpend(),
                PaymentLimit = order.GetPaymentLimit(),
            };

            return bitOrder;
        }
    }
}
