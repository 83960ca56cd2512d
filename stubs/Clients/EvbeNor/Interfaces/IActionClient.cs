// Stand-in for the BiT client library's action-cable client interface (Clients.EvbeNor.Interfaces.IActionClient).
using System;
using Clients.EvbeNor.Models;

namespace Clients.EvbeNor.Interfaces
{
    public interface IActionClient
    {
        IObservable<(Guid TransactionId, Guid OrderId, string GuestPhone)> OnCheckIn { get; }

        IObservable<(Guid TransactionId, Guid OrderId)> OnBonusesSpend { get; }

        IObservable<DataObject> OnUpdatePosProperties { get; }

        void Connect();

        void Disconnect();

        void SendCheckInInfo(Guid transactionId, decimal bonusBalance);

        void SendCheckInException(Guid transactionId, Exception exception);

        void SendBonusesSpendInfo(Guid transactionId);

        void SendBonusesSpendException(Guid transactionId, Exception exception);
    }
}
