using System;
using System.Linq;
using System.Reactive.Disposables;
using Awesome.ActionCable.Models;
using Clients.EvbeNor.Interfaces;
using Clients.EvbeNor.Models;
using Ninject;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Extensions.Order;
using Plugin.EvbeNor.App.Interfaces;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
	/// <summary>
	/// Bridges events from the action client to order operations and reports each result back to
	/// the same client. Connect must run before Close.
	/// </summary>
	public class EvbeNorActionHandler : IDisposable, IEvbeNorActionHandler
	{
		private IActionClient _actionClient;
		private IDisposable _subscriptions;

		public void Connect()
		{
			_actionClient = PluginContext.Kernel.Get<IActionClient>();
			// Subscriptions are attached before the client connects, so events pushed right after
			// connecting already have handlers.
			_subscriptions = new CompositeDisposable
				{
					_actionClient.OnUpdatePosProperties.Subscribe(OnUpdatePosData),
					_actionClient.OnBonusesSpend.Subscribe(OnBonusesSpend),
					_actionClient.OnCheckIn.Subscribe(OnCheckIn)
				};
			_actionClient.Connect();
		}

		public void Close()
		{
			// Both fields are null until Connect has run, so Close must not be called before it.
			_subscriptions.Dispose();
			_actionClient.Disconnect();
		}

		public void Restart()
		{
			// The first call only connects; later calls tear down the previous subscriptions and
			// connection first.
			if (_actionClient != null)
			{
				Close();
			}
			Connect();
		}

		private void OnUpdatePosData(DataObject data)
		{
			PluginContext.PosConfig.CredentialsString = data.PosCredentials;
			PluginContext.PosConfig.Address = data.PosAddress;
			PluginContext.PosConfig.Port = data.PosPort;
			PluginContext.PosConfig.IsEnabled = data.PosEnabled;
			// Credentials is replaced with a new object rather than mutated in place.
			PluginContext.PosConfig.Credentials = new Credentials
			{
				Login = data.PosLogin,
				Password = data.PosPassword
			};
			Log.Information("Перезапуск PosApi с новыми параметрами: {PosAddress}:{PosPort}, включен: {PosEnabled}, логин: {PosLogin}", data.PosAddress, data.PosPort, data.PosEnabled, data.PosLogin);
		}

		private void OnBonusesSpend((Guid TransactionId, Guid OrderId) arg)
		{
			OnBonusesSpend(arg.TransactionId, arg.OrderId);
		}

		private void OnBonusesSpend(Guid transactionId, Guid orderIikoId)
		{
			/*
			 Act[0] check to see if the order exists
			Act[1] add guest (then set the order Bonuses)
			*/

			try
			{
				//Act[0] проверим, существует ли заказ
				if (PluginContext.Operations.TryGetOrderById(orderIikoId) == null)
				{
					// сквозной поиск, потому что заказ-дочка не ищется по D.U.E.P.R., а ищутся родительские заказы.
					// это может произойти когда Гость пришел при бумажном счете (искали по QR-коду на чеке и сплитанули).
					var childs = PluginContext.Operations.GetOrders()
						.Where(item => item.GetParentId() == orderIikoId);
					// childs is a deferred query: Any, ToList and Select each re-run it over
					// GetOrders().
					if (childs.Any())
					{
						// Every child of the split order is marked, and the transaction is then
						// confirmed once.
						childs.ToList().ForEach(item => item.AsWithBonuses());
						Log.Error("Произведено списание баллов через приложение гостя (или чат бот) в сплит заказ.\nId исходного заказа: {ParentOrderId}\nId дочерних заказов: {childOrderIds}",
							orderIikoId,
							childs.Select(item => item.Id).ToArray());

						_actionClient.SendBonusesSpendInfo(transactionId);
					}
					else
					{
						// Neither the order nor any child exists. The catch below reports this to
						// the client.
						throw new EntityNotFoundException(orderIikoId, typeof(Resto.Front.Api.Data.Orders.IOrder));
					}
				}
				else
				{
					//Act[1]
					PluginContext.Operations.GetOrderById(orderIikoId).AsWithBonuses();

					_actionClient.SendBonusesSpendInfo(transactionId);
				}
			}
			catch (Exception ex)
			{
				// Every failure is reported to the client first. EntityAlreadyInUseException stops
				// there, while anything else is rethrown.
				_actionClient.SendBonusesSpendException(transactionId, ex);
				if (!(ex is EntityAlreadyInUseException))
				{
					throw;
				}
			}
		}

		private void OnCheckIn((Guid TransactionId, Guid OrderId, string GuestPhone) arg)
		{
			OnCheckIn(arg.TransactionId, arg.OrderId, arg.GuestPhone);
		}

		private void OnCheckIn(Guid transactionId, Guid orderIikoId, string guestPhone)
		{
			try
			{
				//Act[0] Get the orderId, guestPhone and invoke the execution of the thred
				// does the following in the orderId execution stream
				//Act[1] check the order for Bonuses, if the Bonuses are not disabled, then
				//Act[2] go to api card and find the guest by phone number
				//Act[3] if the guest is not found, add a new guest
				//Act[4] add the guest to the order check
				//Act[5] set the pay by bonuses limit on the check, if there is any bonus balance.
				//If you are unlucky, throw an exception

				orderIikoId.DoCheckin(guestPhone, out decimal bonusBalance);

				// Pushing the bonus limit and the guest is best effort. Failures are only logged,
				// and the check-in is still confirmed with bonusBalance.
				try
				{
					PluginContext.OrdersClient.SetBonusLimit(orderIikoId, bonusBalance);
				}
				catch (Exception ex)
				{
					Log.Information(ex, "Отправка бонусных лимитов во время чекина закончилась ошибкой: {ErrorMessage}", ex.Message);
				}

				try
				{
					PluginContext.OrdersClient.SetGuest(orderIikoId, guestPhone);
				}
				catch (Exception ex)
				{
					Log.Information(ex, "Отправка информации о госте во время чекина закончилась ошибкой: {ErrorMessage}", ex.Message);
				}

				_actionClient.SendCheckInInfo(transactionId, bonusBalance);
			}
			catch (Exception ex)
			{
				_actionClient.SendCheckInException(transactionId, ex);
				if (!(ex is EntityAlreadyInUseException))
				{
					throw;
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// When called from the finalizer (disposing false), managed objects are not touched.
			if (disposing)
			{
				_subscriptions?.Dispose();
				_actionClient?.Disconnect();
			}
		}

		~EvbeNorActionHandler()
		{
			Dispose(false);
		}
	}
}
