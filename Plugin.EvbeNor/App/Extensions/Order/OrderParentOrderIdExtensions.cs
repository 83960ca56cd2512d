/*
 * Links an order to a parent order by storing the parent's id in the persistent blob cache under
 * "ParentOrderId-<orderId>", and adds a guest to an order by phone. GetParentId falls back to the
 * order's own id when no link was stored or the read failed, so a root order counts as its own
 * parent.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    public static class OrderParentOrderIdExtensions
    {
        private const string ParentOrderIdKey = "ParentOrderId";

        public static IOrder AddClient(this IOrder order, string guestPhone)
        {
            order = order.TryGetCurrentVersion();
            // The guest is found by phone; an unknown number throws InvalidOperationException and
            // the order is left unchanged.
            var client = PluginContext.Operations.TryGetClientByPhone(guestPhone, PluginContext.Credentials);
            if (client is null)
            {
                throw new InvalidOperationException("Номер телефона гостя не найден в системе");
            }

            PluginContext.Operations.AddClientToOrder(order, client, PluginContext.Credentials);
            return order;
        }

        public static void SetParentId(this IOrder order, Guid parentOrderId)
        {
            order.Id.CacheInsert(ParentOrderIdKey, parentOrderId, PluginContext.BlobCache);
        }

        public static void SetParentId(this Guid orderId, Guid parentOrderId)
        {
            orderId.CacheInsert(ParentOrderIdKey, parentOrderId, PluginContext.BlobCache);
        }

        public static Guid? GetParentId(this IOrder order)
        {
            var parentOrderId = order.Id.CacheGet<Guid?>(ParentOrderIdKey, PluginContext.BlobCache);
            // Never returns null: an order with no stored link yields its own Id.
            return parentOrderId ?? order.Id;
        }

        public static Guid? GetParentId(this Guid orderId)
        {
            var parentOrderId = orderId.CacheGet<Guid?>(ParentOrderIdKey, PluginContext.BlobCache);
            // Same fallback as the order overload, for callers that hold only an id.
            return parentOrderId ?? orderId;
        }

        public static void ClearParentIdCache(this IOrder order)
        {
            // Removes the link, so later GetParentId calls return the order's own id.
            order.Id.CacheClear(ParentOrderIdKey, PluginContext.BlobCache);
        }
    }
}
