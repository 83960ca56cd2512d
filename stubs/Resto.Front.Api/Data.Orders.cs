// Stand-in for the iikoFront API (Resto.Front.Api): orders and their items as the plug-in reads them.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderItemStatus
    {
        New,
        Printed
    }

    public interface IOrder
    {
        Guid Id { get; }

        int Number { get; }

        OrderStatus Status { get; }

        IReadOnlyList<IOrderRootItem> Items { get; }

        IReadOnlyList<IPaymentItem> Payments { get; }

        ITable Table { get; }

        IUser Waiter { get; }

        DateTime OpenTime { get; }

        DateTime? CloseTime { get; }

        IReadOnlyList<Guid> CustomerIds { get; }

        int Revision { get; }

        Guid? StornedOrderId { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        IClient Client { get; }

        string Phone { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }

        bool Deleted { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem
    {
        OrderItemStatus Status { get; }

        decimal Amount { get; }

        IProductSize Size { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }

        decimal Price { get; }

        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }

        IOrderCompoundItemComponent SecondaryComponent { get; }

        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }

        IProduct Product { get; }

        decimal Price { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        decimal Price { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }

        decimal Price { get; }

        decimal Amount { get; }

        bool Deleted { get; }

        IProduct Product { get; }
    }
}
