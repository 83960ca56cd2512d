// Stand-in for iikoFront's own data (the host side): the entities the in-memory front hands out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;

namespace Stubs.Front
{
    public class Product : IProduct
    {
        public Guid Id { get; internal set; }

        public string Name { get; internal set; }

        public decimal Price { get; internal set; }
    }

    public class User : IUser
    {
        public Guid Id { get; internal set; }

        public string Name { get; internal set; }

        public bool IsSessionOpen { get; internal set; }

        public string Card { get; internal set; }
    }

    public class Credentials : ICredentials
    {
        public Credentials(User user)
        {
            User = user;
        }

        public User User { get; }
    }

    public class Table : ITable
    {
        public Guid Id { get; internal set; }

        public int Number { get; internal set; }
    }

    public class Phone : IPhone
    {
        public string Value { get; internal set; }

        public bool IsMain { get; internal set; }
    }

    public class Client : IClient
    {
        public Guid Id { get; internal set; }

        public string Name { get; internal set; }

        public IReadOnlyList<IPhone> Phones { get; internal set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; internal set; }

        public string Name { get; internal set; }

        public string Kind { get; internal set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; internal set; }

        public IPaymentType Type { get; internal set; }

        public decimal Sum { get; internal set; }

        public bool IsPrepay { get; internal set; }
    }

    public class OrderProductItem : IOrderProductItem
    {
        public Guid Id { get; internal set; }

        public bool Deleted { get; internal set; }

        public OrderItemStatus Status { get; internal set; }

        public decimal Amount { get; internal set; }

        public IProductSize Size { get; internal set; }

        public IProduct Product { get; internal set; }

        public decimal Price { get; internal set; }

        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; internal set; } = new IOrderModifierItem[0];

        internal OrderProductItem With(OrderItemStatus status)
        {
            var copy = (OrderProductItem)MemberwiseClone();
            copy.Status = status;
            return copy;
        }
    }

    public class Order : IOrder
    {
        public Guid Id { get; internal set; }

        public int Number { get; internal set; }

        public OrderStatus Status { get; internal set; }

        public IReadOnlyList<IOrderRootItem> Items { get; internal set; }

        public IReadOnlyList<IPaymentItem> Payments { get; internal set; }

        public ITable Table { get; internal set; }

        public IUser Waiter { get; internal set; }

        public DateTime OpenTime { get; internal set; }

        public DateTime? CloseTime { get; internal set; }

        public IReadOnlyList<Guid> CustomerIds { get; internal set; }

        public int Revision { get; internal set; }

        public Guid? StornedOrderId { get; internal set; }
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public IClient Client { get; internal set; }

        public string Phone { get; internal set; }
    }

    public class CafeSession : ICafeSession
    {
        public int Number { get; internal set; }

        public DateTime OpenTime { get; internal set; }

        public DateTime? CloseTime { get; internal set; }
    }

    public class HostTerminalSettings : IHostTerminalSettings
    {
        public bool IsMainTerminal { get; internal set; }

        public CultureInfo UICulture { get; internal set; }
    }

    public class SubmittedEntities : ISubmittedEntities
    {
        public IReadOnlyList<IOrder> Orders { get; internal set; }
    }

    public class PointOfSale : IPointOfSale
    {
    }

    public class PaymentScreenContext : INavigatingToPaymentScreenOperationContext
    {
    }

    public class PrintedCheque
    {
        public IReadOnlyList<XElement> AfterFooters { get; internal set; }

        public string Text { get; internal set; }
    }
}
