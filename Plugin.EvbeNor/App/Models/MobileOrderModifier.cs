/*
 * Snapshot of one order modifier: id, price, amount, deleted flag and, when present, its product
 * as a MobileProduct; a missing product stays null.
 */
#region using

using System;
using Resto.Front.Api.Data.Orders;

#endregion

#pragma warning disable 1591

namespace Plugin.EvbeNor.App.Models
{
    public class MobileOrderModifier
    {
        public Guid Id { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public bool Deleted { get; set; }
        public MobileProduct Product { get; set; }

        public MobileOrderModifier(IOrderModifierItem item)
        {
            Id = item.Id;
            Price = item.Price;
            Amount = item.Amount;
            Deleted = item.Deleted;
            Product = item.Product != null ? new MobileProduct(item.Product) : null;
        }
    }
}
