// Stand-in for the iikoFront API (Resto.Front.Api): the front's operations as the plug-in calls them.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IOperationService
    {
        ICredentials AuthenticateByPin(string pin);

        IHostTerminalSettings GetHostTerminalSettings();

        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeStorned = false);

        IOrder GetOrderById(Guid orderId);

        IOrder TryGetOrderById(Guid orderId);

        IClient GetClientById(Guid clientId);

        IClient TryGetClientById(Guid clientId);

        IClient TryGetClientByPhone(string phone, ICredentials credentials);

        IReadOnlyList<IPaymentType> GetPaymentTypes();

        IReadOnlyList<ICafeSession> GetCafeSessions();

        string TryGetOrderExternalDataByKey(IOrder order, string key);

        void AddClientToOrder(IOrder order, IClient client, ICredentials credentials);

        void PrintOrderItems(IOrder order, IEnumerable<IOrderCookingItem> items, ICredentials credentials);

        void PrintBillCheque(IOrder order, ICredentials credentials);

        void AddErrorMessage(string message, string sender, TimeSpan? timeout);

        void AddNotificationMessage(string message, string sender, TimeSpan? timeout);

        void AddWarningMessage(string message, string sender, TimeSpan? timeout);

        IEditSession CreateEditSession();

        ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials);

        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
    }

    public interface IReceiptPrinter
    {
    }
}
