/*
 * Copies an order compound-item component's id, price and product into a plain object, wrapping
 * the product only when present so a missing one stays null.
 */
#region using

using System;
using Resto.Front.Api.Data.Orders;

#endregion

namespace Plugin.EvbeNor.App.Models
{
    public class MobileCompoundItemComponent
    {
        public Guid Id { get; set; }
        public decimal Price { get; set; }
        public MobileProduct Product { get; set; }

        public MobileCompoundItemComponent(IOrderCompoundItemComponent component)
        {
            Id = component.Id;
            Price = component.Price;
            Product = component.Product != null ? new MobileProduct(component.Product) : null;
        }
    }
}
