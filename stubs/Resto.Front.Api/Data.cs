// Stand-in for the iikoFront API (Resto.Front.Api): products, guests, users, tables, payments, sessions, cheques.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }

        string Name { get; }
    }

    public interface IProductSize
    {
        Guid Id { get; }

        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient
    {
        Guid Id { get; }

        string Name { get; }

        IReadOnlyList<IPhone> Phones { get; }
    }

    public interface IPhone
    {
        string Value { get; }

        bool IsMain { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }

        string Name { get; }

        bool IsSessionOpen { get; }

        string Card { get; }
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface ITable
    {
        Guid Id { get; }

        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }

        string Name { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }

        IPaymentType Type { get; }

        decimal Sum { get; }

        bool IsPrepay { get; }
    }

    public abstract class PaymentItemAdditionalData
    {
    }

    public enum IikoCard51SearchScope
    {
        DMC
    }

    public class IikoCard51PaymentItemAdditionalData : PaymentItemAdditionalData
    {
        public string Credential { get; set; }

        public IikoCard51SearchScope SearchScope { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public interface ICafeSession
    {
        int Number { get; }

        DateTime OpenTime { get; }

        DateTime? CloseTime { get; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface IHostTerminalSettings
    {
        bool IsMainTerminal { get; }

        CultureInfo UICulture { get; }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class BillCheque
    {
        public XElement AfterFooter { get; set; }
    }
}
