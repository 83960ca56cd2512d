/*
 * Sends order revisions that have not yet been sent to the orders client, then for each accepted
 * revision sends the guest phone and a bonus limit. On its first enabled run, Elapsed seeds
 * _sentRevisions with the revisions of all current orders, so orders already present at that point
 * are not sent. Later runs pick orders whose revision is not in that list and that were opened
 * more than 20 seconds ago. SendOrder records a revision only when the client accepts it;
 * unaccepted revisions are picked up again on the next run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Awesome.Worker.Base;
using Plugin.EvbeNor.App.Extensions.Order;
using Plugin.EvbeNor.App.Wpf.ValidationRules;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.EvbeNor.App.Workers
{
	public class SendOrdersToBitWorker : BaseWorker
	{
		/// <summary>
		/// Revision numbers already sent or seeded. Lookup is by revision alone, not per order. It
		/// stays null until the first enabled Elapsed.
		/// </summary>
		private List<int> _sentRevisions;
		public SendOrdersToBitWorker(TimeSpan interval, bool isRun = true)
			: base(nameof(SendOrdersToBitWorker), interval, isRun, Log.Logger)
		{
		}

		private void SendOrder(IOrder order)
		{
			// Delivery orders carry their own client and phone. Other orders use the first
			// customer id and that client's main phone, falling back to Guid.Empty and an empty
			// phone.
			if (order is IDeliveryOrder deliveryOrder)
			{
				SendOrder(deliveryOrder, deliveryOrder.Client, deliveryOrder.Phone);
			}
			else
			{
				var clientId = order.CustomerIds?.FirstOrDefault() ?? Guid.Empty;
				var client   = PluginContext.Operations.TryGetClientById(clientId);
				var phone    = client?.Phones?.FirstOrDefault(item => item.IsMain)?.Value ?? string.Empty;
				SendOrder(order, client, phone);
			}
		}

		/// <summary>
		/// The guest step and the bonus step each have their own try block, so a failure sending
		/// the phone does not skip the bonus limit.
		/// </summary>
		private void SuccessSentOrderAction(IOrder order, string phone)
		{
			try
			{
				if (!string.IsNullOrWhiteSpace(phone))
				{
					// The phone is sent without '+'. For example, "+7900" becomes "7900".
					PluginContext.OrdersClient.SetGuest(order.Id, phone.Replace("+", ""));
					Log.Information(
						"Guest number {GuestNumber} for order {OrderId} with revision {Revision} has been sent.", phone,
						order.Id, order.Revision);
				}
			}
			catch (Exception exc)
			{
				Log.Error(exc, exc.Message);
			}

			try
			{
				if (PluginContext.PosConfig?.IsEnabled == true && order != null && order.CustomerIds.Any())
				{
					decimal maxSum;
					// A positive points reserve wins; otherwise the main payment limit's MaxSum is
					// used, or 0 when there is none. For example, a reserve of 150 sends 150,
					// while a reserve of 0 with a limit of 300 sends 300.
					var pointsReserve = order.GetPointsReserve() ?? 0.0m;
					if (pointsReserve > 0.0m)
					{
						maxSum = pointsReserve;
					}
					else
					{
						maxSum = order.GetMainPaymentLimit()?.MaxSum ?? 0.0m;
					}

					var res = PluginContext.OrdersClient.SetBonusLimit(order.Id, maxSum);
					if (res.Errors != null)
					{
						Log.Information(
							"Bonus limit maxSum {MaxSum} for order {OrderId} with revision {Revision} has an error during sending: {ErrorMessage}",
							maxSum, order.Id, order.Revision, res.Errors.FirstOrDefault());
					}
					else
					{
						Log.Information(
							"Bonus limit maxSum {MaxSum} for order {OrderId} with revision {Revision} has been sent.",
							maxSum, order.Id, order.Revision);
					}
				}
			}
			catch (Exception exc)
			{
				Log.Information(exc, "Не удалось получить бонусные лимиты для отправки из-за ошибки: {ErrorMessage}",
					exc.Message);
			}
		}

		private void SendOrder(IOrder order, IClient client, string phone)
		{
			var orderJson = order.ToJson(client);
			var res       = PluginContext.OrdersClient.SetOrder(orderJson);
			// Only a non-null result with a non-zero StatusCode counts as sent. The revision is
			// recorded before the follow-up actions, so failures there do not cause the order to
			// be resent.
			if (res != null && res.StatusCode != 0)
			{
				Log.Information(
					"Order {OrderId} with revision {Revision} has been sent.",
					order.Id, order.Revision);
				_sentRevisions.Add(order.Revision);
				SuccessSentOrderAction(order, phone);
			}
		}

		public override void Elapsed()
		{
			try
			{
				if (!PluginContext.ConnectionConfig.Enable)
				{
					return;
				}

				if (_sentRevisions == null)
					_sentRevisions = PluginContext.Operations.GetOrders()
						.Select(item => item.Revision)
						.ToList();

				// The token is checked after seeding, so the seed still happens while the token is
				// invalid.
				var tokenRule = new BitTokenValidationRule();
				if (!tokenRule.Validate(PluginContext.EvbeNorConfig.Token).IsValid)
				{
					return;
				}

				var orders = PluginContext.Operations.GetOrders()
					.Where(item => !_sentRevisions.Contains(item.Revision))
					.Where(item => item.OpenTime.AddSeconds(20) < DateTime.Now)
					.ToList();

				// Each order has its own try block, so one failing order does not stop the rest.
				orders.ForEach(order =>
				{
					try
					{
						Logger.Information(
							"Найдена не отправленная версия ({Revision}) заказа {OrderNum}:{OrderId}", order.Revision,
							order.Number, order.Id);
						SendOrder(order);
					}
					catch (Exception exc)
					{
						Logger.Error(exc,
							"Отправка информации резервным методом о заказа завершилась ошибкой: {ErrorMessage}\n Order Id: {OrderId}\n Order Revision: {OrderRevision}",
							exc.Message, order.Id, order.Revision);
					}
				});
			}
			catch (Exception exc)
			{
				Logger.Error(exc, exc.Message);
			}
		}
	}
}
