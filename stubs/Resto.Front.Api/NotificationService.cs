// Stand-in for the iikoFront API (Resto.Front.Api): the front's events as the plug-in subscribes to them.
using System;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface INotificationService
    {
        IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill { get; }

        ICallbackNotification<Guid, BillCheque> BillChequePrinting { get; }

        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext operationContext)> NavigatingToPaymentScreen { get; }

        IObservable<(IOrder parentOrder, Guid[] childOrderIds, IUser executiveUser)> OrderSplittedByCashRegisters { get; }

        IObservable<(IOrder storningOrder, IUser user)> OrderStorned { get; }

        IObservable<(IOrder order, IUser user)> BeforeDeleteOrder { get; }

        IObservable<(IReceiptPrinter receiptPrinter, IViewManager vm)> CafeSessionClosing { get; }

        IObservable<(IReceiptPrinter receiptPrinter, IViewManager vm)> CafeSessionOpening { get; }
    }

    public interface ICallbackNotification<TArg, TResult>
    {
        IDisposable Subscribe(Func<TArg, TResult> callback);
    }
}
