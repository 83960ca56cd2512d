/*
 * Order helpers: detecting orders that hold a specific product, and deriving a four-digit bill
 * code from the order number and the session date. They also compute and store the guest's points
 * reserve at check-in, including across split child orders. Other helpers look up loyalty wallets
 * and the order's customer, and log a summary before serializing an order to JSON. A second class
 * keeps the guest balance twice, in the order's external data and in a cache keyed by order id,
 * and reads either copy. Most lookups rely on the shared plugin context's operations and clients.
 */
using System;
using System.Linq;
using Clients.EvbeNor.Models;
using Clients.IikoCard.Pos.Enum;
using Clients.IikoCard.Pos.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using RestSharp;
using Serilog;
using ApplicableMarketingCampaignInfo = Clients.IikoCard.Pos.Models.ApplicableMarketingCampaignInfo;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    using System.Collections.Generic;
    using Clients.IikoCard.Pos.Exceptions;

    public static class OrderExtensions
    {
        /// <summary>
        /// Returns true when any item, or any modifier assigned to it, is a product named
        /// "Приятного аппетита" (compared ignoring case); a null order throws.
        /// </summary>
        public static bool CanIgnored(this IOrder order)
        {
            if (order != null)
            {
                return order.Items.Any(item => CanIgnored(item));
            }

            throw new ArgumentNullException(nameof(order));
        }

        /// <summary>
        /// Non-product items, and any error while reading an item, count as not matching.
        /// </summary>
        private static bool CanIgnored(this IOrderRootItem orderItem)
        {
            try
            {
                var orderProductItem = orderItem as IOrderProductItem;
                if (orderProductItem == null) return false;
                return orderProductItem.Product.Name.Equals("Приятного аппетита", StringComparison.OrdinalIgnoreCase)
                    || orderProductItem.AssignedModifiers.Any(item => item.Product.Name.Equals("Приятного аппетита", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Неудалось получить информацию о позиции: {@Position}", orderItem);
                return false;
            }
        }

        /// <summary>
        /// Returns null for null and delivery orders, and an empty string if anything fails.
        /// </summary>
        public static string GetOrderCode(this IOrder order)
        {
            try
            {
                if (order == null) return null;
                if (order is IDeliveryOrder) return null;

                // Uses the open time of the highest-numbered cafe session, or the current time
                // when there is none.
                var sessionOpenTime = PluginContext.Operations.GetCafeSessions()
                    .OrderByDescending(item => item.Number)
                    .FirstOrDefault()?.OpenTime ?? DateTime.Now;
                var day = sessionOpenTime.Day;
                var month = sessionOpenTime.Month * 100;
                // Adds the order number, the day and the month × 100, then keeps four digits with
                // leading zeros. For example, order 1234 in a session opened on 15 March gives
                // 1234 + 15 + 300 = 1549, so "1549".
                var code = ((order.Number + day + month) % 10000).ToString("0000");
                // Reorders the digits as second, fourth, first, third, so "1549" becomes "5914".
                // For order 9990 on 20 December, 11210 mod 10000 gives "1210", which becomes
                // "2011".
                return string.Format("{0}{1}{2}{3}", code[1], code[3], code[0], code[2]);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Не удалось получить код заказа: {ErrorMessage}", exception.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Вычислить резерв баллов на баллы и уменьшить сумму выгоды на размер установленного лимита оплаты.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <param name="guestPhone">Телефон гостя.</param>
        /// <param name="outLimit">Лимит суммы для оплаты <see cref="PaymentLimit"/>.</param>
        public static void DoCheckin(this IOrder order, string guestPhone, out decimal outLimit) => DoCheckin(order.Id, guestPhone, out outLimit);

        /// <summary>
        /// Вычислить резерв баллов на баллы и уменьшить сумму выгоды на размер установленного лимита оплаты.
        /// </summary>
        /// <param name="orderIikoId">Id завака в iiko.</param>
        /// <param name="guestPhone">Телефон гостя.</param>
        /// <param name="outLimit">Лимит суммы для оплаты <see cref="PaymentLimit"/>.</param>
        public static void DoCheckin(this Guid orderIikoId, string guestPhone, out decimal outLimit)
        {
            // The out limit starts at zero and sums the child limits when the order has been
            // split.
            outLimit = default(decimal);
            // When no order has this id, the id may belong to an order that was split into child
            // orders, which are found by parent id.
            var _order = PluginContext.Operations.TryGetOrderById(orderIikoId);

            if (_order == null)
            {
                var childOrderIds = orderIikoId.GetChildOrders();

                if (childOrderIds.Any())
                {
                    // Each child is checked in separately through the IOrder overload, and their
                    // limits are summed; for example, children with reserves of 100 and 50 give
                    // 150. GetChildOrders is lazy, so Any, this loop and the log below each query
                    // the orders again.
                    foreach (var childOrderId in childOrderIds)
                    {
                        DoCheckin(childOrderId, guestPhone, out var childOutLimit);
                        outLimit += childOutLimit;
                    }

                    Log.Warning("Произведен чекин через приложение гостя (или чат бот) в сплит заказ.\nId исходного заказа: {ParentOrderId}\nId дочерних заказов: {childOrderIds}", orderIikoId, childOrderIds.Select(item => item.Id).ToArray());
                    return;
                }

                // An id with neither an order nor child orders ends in EntityNotFoundException.
                outLimit = 0;
                throw new EntityNotFoundException(orderIikoId, typeof(IOrder));
            }

            // Re-reads the order by id; if this returns null, the whole chain below is skipped and
            // the reserve is 0.
            var order = _order.TryGetCurrentVersion();

            // Calculates the reserve from the order's bonus-free form, with the guest attached by
            // phone, using the shared operations, guest client and POS config.
            var calculatedPointsReserve = order?.AsWithoutBonuses()
                .AddClient(guestPhone) // Добавляем гостя
                .CalcPointsReserve( // Вычисляем резерв баллов
                    PluginContext.Operations,
                    PluginContext.GuestClient,
                    PluginContext.PosConfig)
                ?? 0;

            // Stores the reserve on the order as first fetched, not on the re-read version, and
            // the same value becomes the out limit.
            _order.SetPointsReserve(calculatedPointsReserve, PluginContext.Operations);
            outLimit = calculatedPointsReserve;
        }

        /// <summary>
        /// Asks the payment client for the order's campaign payments and returns the first entry
        /// for this wallet that carries a payment limit.
        /// </summary>
        public static ApplicableMarketingCampaignInfo GetWallet(this IOrder order, Guid walletId)
        {
            var data = PluginContext.PaymentClient.GetPayments(order.Id, DiscountsMode.WmCampaigns)?.Data;
            // WalletIdNotFoundException covers both missing data and the case where no entry has
            // this wallet id. PaymentLimitNotFoundException means the wallet was found but none of
            // its entries has a limit.
            if (data?.Infos == null) throw new WalletIdNotFoundException();

            var wallets = data.Infos.Where(info => info.WalletId == walletId);

            if (wallets == null) throw new WalletIdNotFoundException();
            if (!wallets.Any()) throw new WalletIdNotFoundException();

            var wallet = wallets.FirstOrDefault(item => item.PaymentLimit != null);
            if (wallet == null) throw new PaymentLimitNotFoundException();
            if (wallet.PaymentLimit == null) throw new PaymentLimitNotFoundException();

            return wallet;
        }

        /// <summary>
        /// Получить данные гостя из заказа.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <param name="operation">Сервис операций.</param>
        /// <returns>Данные гостя.</returns>
        public static IClient GetCustomer(this IOrder order, IOperationService operation)
        {
            // Delivery orders carry their client directly; other orders resolve their first
            // customer id through the operation service, and orders with no customers give null.
            if (order is IDeliveryOrder delivery)
            {
                return delivery.Client;
            }

            if (order.CustomerIds?.Any() == true)
            {
                var customerId = order.CustomerIds.First();
                return operation.GetClientById(customerId);
            }

            return null;
        }

        /// <summary>
        /// Logs a multi-line summary of the order (bill code, bonus flag, phone, payments, parent
        /// id, status and revision) and returns the matching outgoing model as single-line JSON.
        /// </summary>
        public static string ToJson(this IOrder order, IClient client)
        {
            if (order is IDeliveryOrder deliveryOrder)
            {
                var bitDeliveryOrder = deliveryOrder.ToBitDeliveryOrder();
                var message = new System.Text.StringBuilder()
                    .AppendFormat("Delivery order {0}:{1} has been changed.\n", order.Number, order.Id)
                    .AppendFormat(" BillCode:{0}\n", bitDeliveryOrder.BillCode)
                    .AppendFormat(" IsBonusesSpend:{0}\n", bitDeliveryOrder.IsBonusesSpend)
                    .AppendFormat(" Phone:{0}\n", bitDeliveryOrder.Phone);
                // The max sum is logged only when a phone is present.
                if (!string.IsNullOrWhiteSpace(bitDeliveryOrder.Phone))
                {
                    message.AppendFormat("  MaxSum:{0}\n", bitDeliveryOrder.PaymentLimit?.MaxSum);
                }

                if (order.Payments.Any())
                {
                    message.Append(" Payments:\n");
                    foreach (var payment in order.Payments)
                    {
                        message.AppendFormat("  {0}:{1}\n", payment.Type.Name, payment.Sum);
                    }
                }

                message.AppendFormat(" ParentId:{0}\n", order.GetParentId())
                    .AppendFormat(" Status:{0}\n", order.Status)
                    .AppendFormat(" Revision:{0}", order.Revision);
                Log.Information(message.ToString());

                return bitDeliveryOrder.ToJson(Formatting.None);
            }
            else
            {
                var bitOrder = order.ToBitOrder(client);
                var message = new System.Text.StringBuilder()
                    .AppendFormat("Order {0}:{1} has been changed.\n", order.Number, order.Id)
                    .AppendFormat(" BillCode:{0}\n", bitOrder.BillCode)
                    .AppendFormat(" IsBonusesSpend:{0}\n", bitOrder.IsBonusesSpend)
                    .AppendFormat(" Phone:{0}\n", bitOrder.Phone);
                if (!string.IsNullOrWhiteSpace(bitOrder.Phone))
                {
                    // The guest balance here is read from the order's external data, not from the
                    // cache.
                    message.AppendFormat("  GuestBalance:{0}\n", order.GetGuestBalance())
                        .AppendFormat("  MaxSum:{0}\n", bitOrder.PaymentLimit?.MaxSum)
                        .AppendFormat("  PointsReserve:{0}\n", order.GetPointsReserve());
                }

                if (order.Payments.Any())
                {
                    message.Append(" Payments:\n");
                    foreach (var payment in order.Payments)
                    {
                        message.AppendFormat("  {0}:{1}\n", payment.Type.Name, payment.Sum);
                    }
                }

                message.AppendFormat(" ParentId:{0}\n", order.GetParentId())
                    .AppendFormat(" Status:{0}\n", order.Status)
                    .AppendFormat(" Revision:{0}", order.Revision);
                Log.Information(message.ToString());

                return bitOrder.ToJson(Formatting.None);
            }
        }

        /// <summary>
        /// Fetches the latest state of the order by id; a missing order gives null, and other
        /// exceptions propagate.
        /// </summary>
        public static IOrder TryGetCurrentVersion(this IOrder order)
        {
            try
            {
                if (order == null) return null;
                return PluginContext.Operations.GetOrderById(order.Id);
            }
            catch (EntityNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the non-delivery orders whose parent id equals the given id; the query is lazy
        /// and runs again on each enumeration.
        /// </summary>
        public static IEnumerable<IOrder> GetChildOrders(this Guid orderId)
        {
            return PluginContext.Operations.GetOrders(false, false).Where(item => !(item is IDeliveryOrder)).Where(item => item.GetParentId() == orderId);
        }
    }

    /// <summary>
    /// Keeps the guest balance both in the blob cache, keyed by order id, and in the order's
    /// external data. The IOrder reader uses the external data, and the Guid reader uses the cache.
    /// </summary>
    public static class OrderClientBalanceExtensions
    {
        private const string ClientBalanceKey = "ClientBalance";

        public static IOrder SetClientBalance(this IOrder order, decimal clientBalance, IOperationService operationService)
        {
            // The cache is written first, so that write stays even if setting the external data
            // fails; the method returns whatever TrySetExternalData returns.
            order.Id.CacheInsert(ClientBalanceKey, clientBalance, PluginContext.BlobCache);
            return order.TrySetExternalData(ClientBalanceKey, clientBalance, operationService);
        }

        /// <summary>
        /// A missing value gives 0, and a read error gives 0.1.
        /// </summary>
        public static decimal GetGuestBalance(this IOrder order)
        {
            try
            {
                return order.GetExternalData<decimal?>(ClientBalanceKey, PluginContext.Operations) ?? 0;
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
                return 0.1M;
            }
        }

        /// <summary>
        /// Same fallbacks, reading the cached copy instead.
        /// </summary>
        public static decimal GetGuestBalance(this Guid orderId)
        {
            try
            {
                return orderId.CacheGet<decimal?>(ClientBalanceKey, PluginContext.BlobCache) ?? 0;
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
                return 0.1M;
            }
        }
    }
}
