// Stand-in for iikoFront's edit sessions (the host side): changes recorded here apply on SubmitChanges.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;

namespace Stubs.Front
{
    /// <summary>
    /// Each edit is stored with the order's id and its Revision at call time, and is applied only
    /// by Front.SubmitChanges, which rejects stale revisions and runs the actions on an OrderState
    /// Clone. AddPaymentItem checks its arguments at once, while DeletePaymentItem looks for its
    /// item only when applied.
    /// </summary>
    public sealed class EditSession : IEditSession
    {
        internal readonly List<(Guid OrderId, int Revision, Action<OrderState> Apply)> Changes = new List<(Guid OrderId, int Revision, Action<OrderState> Apply)>();

        internal bool Submitted { get; set; }

        /// <summary>
        /// isPublic is ignored here, unlike iikoFront, where it decides whether the entry is
        /// public.
        /// </summary>
        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order)
        {
            Changes.Add((order.Id, order.Revision, state => state.ExternalData[key] = value));
        }

        public void AddPaymentItem(decimal sum, PaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order)
        {
            if (sum <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sum), sum, "A payment sum must be positive.");
            }

            if (paymentType == null)
            {
                throw new ArgumentNullException(nameof(paymentType));
            }

            Changes.Add((order.Id, order.Revision, state => state.Payments.Add(new PaymentItem
            {
                Id = Guid.NewGuid(),
                Type = paymentType,
                Sum = sum,
                IsPrepay = false
            })));
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order)
        {
            Changes.Add((order.Id, order.Revision, state =>
            {
                var index = state.Payments.FindIndex(item => item.Id == paymentItem.Id);
                if (index < 0)
                {
                    throw new EntityNotFoundException(paymentItem.Id, typeof(IPaymentItem));
                }

                state.Payments.RemoveAt(index);
            }));
        }
    }

    internal sealed class OrderState
    {
        public Guid Id;
        public int Number;
        public OrderStatus Status;
        public List<OrderProductItem> Items = new List<OrderProductItem>();
        public List<PaymentItem> Payments = new List<PaymentItem>();
        public Table Table;
        public User Waiter;
        public DateTime OpenTime;
        public DateTime? CloseTime;
        public List<Guid> CustomerIds = new List<Guid>();
        public Guid? StornedOrderId;
        public Dictionary<string, string> ExternalData = new Dictionary<string, string>();
        public bool IsDelivery;
        public Client Client;
        public string Phone;
        public bool Storned;
        public int Revision;
        public Order Snapshot;

        public bool IsFinished => Status == OrderStatus.Closed || Status == OrderStatus.Deleted;

        public OrderState Clone()
        {
            var copy = (OrderState)MemberwiseClone();
            copy.Items = Items.ToList();
            copy.Payments = Payments.ToList();
            copy.CustomerIds = CustomerIds.ToList();
            copy.ExternalData = new Dictionary<string, string>(ExternalData);
            return copy;
        }

        public Order BuildSnapshot()
        {
            var order = IsDelivery ? new DeliveryOrder { Client = Client, Phone = Phone } : new Order();
            order.Id = Id;
            order.Number = Number;
            order.Status = Status;
            order.Items = Items.ToArray();
            order.Payments = Payments.ToArray();
            order.Table = Table;
            order.Waiter = Waiter;
            order.OpenTime = OpenTime;
            order.CloseTime = CloseTime;
            order.CustomerIds = CustomerIds.ToArray();
            order.Revision = Revision;
            order.StornedOrderId = StornedOrderId;
            return order;
        }
    }
}
