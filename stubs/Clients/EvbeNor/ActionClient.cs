// Stand-in for the BiT client library's action-cable client: gets the in-process BiT cloud's check-ins, bonuses spends and POS properties, and sends the replies.
using System;
using System.Reactive.Subjects;
using Awesome.ActionCable.Models;
using Clients.EvbeNor.Interfaces;
using Clients.EvbeNor.Models;
using Newtonsoft.Json.Linq;
using Serilog;
using Stubs.Clouds;

namespace Clients.EvbeNor
{
    public class ActionClient : IActionClient
    {
        private readonly EvbeNorSettings _settings;
        private readonly Subject<(Guid TransactionId, Guid OrderId, string GuestPhone)> _onCheckIn = new Subject<(Guid TransactionId, Guid OrderId, string GuestPhone)>();
        private readonly Subject<(Guid TransactionId, Guid OrderId)> _onBonusesSpend = new Subject<(Guid TransactionId, Guid OrderId)>();
        private readonly Subject<DataObject> _onUpdatePosProperties = new Subject<DataObject>();

        public ActionClient(EvbeNorSettings settings)
        {
            _settings = settings;
        }

        public IObservable<(Guid TransactionId, Guid OrderId, string GuestPhone)> OnCheckIn => _onCheckIn;

        public IObservable<(Guid TransactionId, Guid OrderId)> OnBonusesSpend => _onBonusesSpend;

        public IObservable<DataObject> OnUpdatePosProperties => _onUpdatePosProperties;

        public void Connect()
        {
            if (!BitCloud.Current.Subscribe(_settings.AuthToken, this))
            {
                Log.Warning("Action cable: the BiT cloud refused the connection (unknown token).");
            }
        }

        public void Disconnect()
        {
            BitCloud.Current.Unsubscribe(this);
        }

        public void SendCheckInInfo(Guid transactionId, decimal bonusBalance)
        {
            Send("check_in_info", transactionId, new JObject { ["bonus_balance"] = bonusBalance });
        }

        public void SendCheckInException(Guid transactionId, Exception exception)
        {
            Send("check_in_exception", transactionId, Describe(exception));
        }

        public void SendBonusesSpendInfo(Guid transactionId)
        {
            Send("bonuses_spend_info", transactionId, new JObject());
        }

        public void SendBonusesSpendException(Guid transactionId, Exception exception)
        {
            Send("bonuses_spend_exception", transactionId, Describe(exception));
        }

        internal void Receive(ActionCableMessage message)
        {
            try
            {
                var data = message.Data;
                switch (message.Action)
                {
                    case "check_in":
                        _onCheckIn.OnNext((Guid.Parse(data.Value<string>("transaction_id")), Guid.Parse(data.Value<string>("order_id")), data.Value<string>("guest_phone")));
                        break;
                    case "bonuses_spend":
                        _onBonusesSpend.OnNext((Guid.Parse(data.Value<string>("transaction_id")), Guid.Parse(data.Value<string>("order_id"))));
                        break;
                    case "update_pos_properties":
                        _onUpdatePosProperties.OnNext(data.ToObject<DataObject>());
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Action cable: handling of {Action} failed: {ErrorMessage}", message.Action, ex.Message);
            }
        }

        private static JObject Describe(Exception exception)
        {
            return new JObject
            {
                ["error"] = exception?.GetType().Name,
                ["message"] = exception?.Message
            };
        }

        private void Send(string action, Guid transactionId, JObject data)
        {
            data["transaction_id"] = transactionId.ToString();
            BitCloud.Current.Reply(_settings.AuthToken, new ActionCableMessage { Action = action, Data = data });
        }
    }
}
