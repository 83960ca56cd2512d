/*
 * Copies a host product's id and name into a plain object used by order items and modifiers.
 */
#region using

using System;
using Resto.Front.Api.Data.Assortment;

#endregion

namespace Plugin.EvbeNor.App.Models
{
    public class MobileProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }

        public MobileProduct(IProduct product)
        {
            Id = product.Id;
            Name = product.Name;
        }
    }
}
