/*
 * Copies the id, prepay flag and sum of a host payment item into a plain settable object.
 */
#region using

using System;
using Resto.Front.Api.Data.Payments;

#endregion

namespace Plugin.EvbeNor.App.Models
{
    public class MobilePaymentItem
    {
        public Guid Id { get; set; }
        public bool IsPrepay { get; set; }
        public decimal Sum { get; set; }

        public MobilePaymentItem(IPaymentItem item)
        {
            IsPrepay = item.IsPrepay;
            Sum = item.Sum;
            Id = item.Id;
        }
    }
}
