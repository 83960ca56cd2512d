/*
 * Keeps a per-order bonus-payment flag in the order's external data under one key. The setters
 * write true or false, and the reader returns false when the stored value is null or the read
 * throws.
 */
using System;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    public static class OrderBonusesExtensions
    {
        private const string WithBonusesKey = "WithBonuses";

        /// <summary>
        /// Отметить заказ как оплачиваемый бонусами.
        /// </summary>
        public static IOrder AsWithBonuses(this IOrder order)
        {
            return order.TrySetExternalData(WithBonusesKey, true, PluginContext.Operations);
        }

        /// <summary>
        /// Отметить заказ как оплачиваемый без бонусов.
        /// </summary>
        public static IOrder AsWithoutBonuses(this IOrder order)
        {
            return order.TrySetExternalData(WithBonusesKey, false, PluginContext.Operations);
        }

        /// <summary>
        /// Оплачивается ли заказ бонусами.
        /// </summary>
        public static bool CheckWithBonuses(this IOrder order)
        {
            try
            {
                return order.GetExternalData<bool?>(WithBonusesKey, PluginContext.Operations) ?? false;
            }
            catch (Exception exception)
            {
                // A failed read is logged and treated as no bonuses, so callers never see the
                // exception.
                Log.Error(exception, exception.Message);
                return false;
            }
        }
    }
}
