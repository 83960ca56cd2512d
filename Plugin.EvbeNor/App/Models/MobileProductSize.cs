/*
 * Copies a host product size's id and name into a plain object held by MobileOrderItem.
 */
#region using

using System;
using Resto.Front.Api.Data.Assortment;

#endregion

namespace Plugin.EvbeNor.App.Models
{
    public class MobileProductSize
    {
        public Guid Id { get; set; }
        public string Name { get; set; }

        public MobileProductSize(IProductSize size)
        {
            Id = size.Id;
            Name = size.Name;
        }
    }
}
