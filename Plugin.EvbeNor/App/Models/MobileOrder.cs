/*
 * Copies an order into plain objects: scalar fields directly, the table and waiter wrapped only
 * when present, and items and payments converted one by one. A null item or payment list stays
 * null instead of becoming empty.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;

#endregion

namespace Plugin.EvbeNor.App.Models
{
    public class MobileOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public MobileTable Table { get; set; }
        public MobileUser Waiter { get; set; }
        public List<MobileOrderItem> Items { get; set; }
        public List<MobilePaymentItem> Payments { get; set; }

        public MobileOrder(IOrder order)
        {
            Id = order.Id;
            Number = order.Number;
            Status = order.Status;
            Table = order.Table != null ? new MobileTable(order.Table) : null;
            Waiter = order.Waiter != null ? new MobileUser(order.Waiter) : null;
            // Items whose conversion returns null are dropped, so Items can be shorter than
            // order.Items; every payment is kept.
            Items = order.Items?
                .Select(MobileOrderItem.ConvertFrom)
                .Where(item => item != null)
                .ToList();
            Payments = order.Payments?
                .Select(payment => new MobilePaymentItem(payment)).ToList();
        }
    }
}
