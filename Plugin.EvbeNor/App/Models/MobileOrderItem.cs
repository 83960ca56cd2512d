/*
 * Copies an order item from the host API into a plain settable model. ConvertFrom tests the root
 * item against the product, compound and service interfaces in that order and uses the matching
 * constructor; an item of any other kind gives null. Each constructor fills only the fields its
 * kind has, so unset members keep their defaults: null references and zero decimals.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;

#endregion

#pragma warning disable 1591

namespace Plugin.EvbeNor.App.Models
{
    public class MobileOrderItem
    {
        public Guid Id { get; set; }
        public MobileProduct Product { get; set; }
        public MobileCompoundItemComponent PrimaryComponent { get; set; }
        public MobileCompoundItemComponent SecondaryComponent { get; set; }
        public MobileProductSize Size { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public bool Deleted { get; set; }
        public List<MobileOrderModifier> CommonModifiers { get; set; }
        public List<MobileOrderModifier> AssignedModifiers { get; set; }

        /// <summary>
        /// Leaves PrimaryComponent, SecondaryComponent and CommonModifiers null.
        /// </summary>
        public MobileOrderItem(IOrderProductItem item)
        {
            Id = item.Id;
            Deleted = item.Deleted;
            Amount = item.Amount;
            Size = item.Size != null ? new MobileProductSize(item.Size) : null;
            Product = item.Product != null ? new MobileProduct(item.Product) : null;
            Price = item.Price;

            // Null when the item has no modifier collection, and an empty list when the collection
            // is empty.
            AssignedModifiers = item.AssignedModifiers?
                .Select(mod => new MobileOrderModifier(mod)).ToList();
        }

        /// <summary>
        /// Leaves Product null and Price at zero; modifiers go to CommonModifiers rather than
        /// AssignedModifiers.
        /// </summary>
        public MobileOrderItem(IOrderCompoundItem item)
        {
            Id = item.Id;
            Deleted = item.Deleted;
            Amount = item.Amount;
            Size = item.Size != null ? new MobileProductSize(item.Size) : null;
            PrimaryComponent = item.PrimaryComponent != null ? new MobileCompoundItemComponent(item.PrimaryComponent) : null;
            SecondaryComponent = item.SecondaryComponent != null ? new MobileCompoundItemComponent(item.SecondaryComponent) : null;
            CommonModifiers = item.CommonModifiers?
                .Select(mod => new MobileOrderModifier(mod)).ToList();
        }

        /// <summary>
        /// Copies only the id, deleted flag and price; Amount stays zero and both modifier lists
        /// stay null.
        /// </summary>
        public MobileOrderItem(IOrderServiceItem item)
        {
            Id = item.Id;
            Deleted = item.Deleted;
            Price = item.Price;
        }

        public static MobileOrderItem ConvertFrom(IOrderRootItem rootItem)
        {
            // An item implementing more than one of these interfaces is converted by the first
            // match.
            if (rootItem is IOrderProductItem productItem)
            {
                return new MobileOrderItem(productItem);
            }

            if (rootItem is IOrderCompoundItem compoundItem)
            {
                return new MobileOrderItem(compoundItem);
            }

            if (rootItem is IOrderServiceItem serviceItem)
            {
                return new MobileOrderItem(serviceItem);
            }

            return null;
        }
    }
}
