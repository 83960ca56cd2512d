/*
 * Runs a small request server on a WebServerEngine and passes each request through two gates, the
 * plugin's availability flag and an access token, before dispatching it by route. Each route
 * method reads its query parameters and hands them, with the client socket and request id, to an
 * action property assigned by the owner, so the action writes the reply itself. Failures become
 * error responses, and EntityAlreadyInUseException is answered but not logged. The actions must be
 * assigned before requests arrive, since an unset one fails inside its route and is answered as an
 * error.
 */
using System;
using System.Net;
using Plugin.EvbeNor.App.WebServer.Base;
using RestSharp;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
	public class WebServer
	{
		/// <summary>
		/// Null while stopped; Start creates and starts one only when this is null, and Stop clears
		/// it.
		/// </summary>
		public WebServerEngine WebServerEngine { get; set; }
		/// <summary>
		/// Called with the socket, order id, guest text, key and request id, in the order
		/// AddGuest_route passes them.
		/// </summary>
		public Action<System.Net.Sockets.Socket, Guid, string, string, string> AddGuestAction { get; set; }
		/// <summary>
		/// This and the following Guid-and-string actions receive the order id and then the request
		/// id after the client socket.
		/// </summary>
		public Action<System.Net.Sockets.Socket, Guid, string> OrderPaymentLimitAction { get; set; }
		public Action<System.Net.Sockets.Socket, Guid, string> SetOrderToBillAction { get; set; }
		public Action<System.Net.Sockets.Socket, Guid, string> GetBonusLimitsAction { get; set; }
		public Action<System.Net.Sockets.Socket, Guid, string> BonusesSpendAction { get; set; }
		public Action<System.Net.Sockets.Socket, Guid, string> OrderToBillAction { get; set; }
		public Action<System.Net.Sockets.Socket, Guid, string> GetOrdersAction { get; set; }
		/// <summary>
		/// Receives only the socket and the request id, as its route reads no order id.
		/// </summary>
		public Action<System.Net.Sockets.Socket, string> GetPaymentTypesAction { get; set; }

		#region Public Method

		public void Restart(int port)
		{
			// Stop nulls the engine, so the Start call below builds a new one with fresh handlers;
			// the calling thread is blocked for five seconds in between.
			Stop();
			System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
			Start(port);
		}

		public void Start(int port)
		{
			// Calling Start while an engine exists does nothing, even with a different port;
			// Restart is the way to change ports.
			if (WebServerEngine == null)
			{
				WebServerEngine = new WebServerEngine();
				// устанавливаем обработчик главного метода, он будет вызываться каждый раз, когда запрос провалидирует нас на существование
				WebServerEngine.OnRoute += OnRoute;
				WebServerEngine.OnError += (engine, e) => Log.Error(e.Exception, "{Message}", e.Message);
				WebServerEngine.OnInfo += (engine, e) => Log.Information("{Message}", e.Message);
				// Listens on every local IPv4 interface at the given port.
				WebServerEngine.Start(IPAddress.Any, port, 5);
			}
		}

		public void Stop()
		{
			WebServerEngine?.Stop();
			// Clearing the reference lets the next Start attach OnRoute once to a new engine
			// instead of stacking handlers.
			WebServerEngine = null;
		}

		#endregion

		#region Private Method

		private void OnRoute(WebServerEngine webServer, System.Net.Sockets.Socket clientSocket, RouteEventArgs args)
		{
			// Read before the try so the catch can tag its log entry and error reply with it; a
			// request without one gets Guid.Empty in N format.
			var requestId = args.RequestParams.GetParam("requestId", Guid.Empty.ToString("N"));
			try
			{
				// мы не доступны => выдаем ошибку
				if (!PluginContext.ConnectionConfig.Enable)
				{
					webServer.SendError(
						clientSocket,
						requestId,
						HttpStatusCode.Forbidden,
						"The BiT service is unavailable, you need to restore access to continue working."
					);
					return;
				}

				// A missing token becomes "None" and is compared by plain string equality with the
				// configured token, so the request is refused unless they match exactly.
				string accessToken = args.RequestParams.GetParam("token", "None");

				// проверка токена доступа
				if (PluginContext.EvbeNorConfig.Token != accessToken)
				{
					webServer.SendError(
						clientSocket,
						requestId,
						HttpStatusCode.Forbidden,
						"Access 'token' is not correct or empty.");
					return;
				}

				// разруливаем роуты
				switch (args.RequestParams.Route)
				{
					// Routes match exactly and case-sensitively; the two /v1 routes read order_id,
					// while the others read orderId.
					case "/v1/order/to_bill":
						OrderToBill_route(webServer, clientSocket, args);
						break;
					case "/v1/order/payment_limit":
						OrderPaymentLimit_route(webServer, clientSocket, args);
						break;
					case "/bonuses_spend":
						BonusesSpend_route(webServer, clientSocket, args);
						break;
					case "/orders":
						GetOrders_route(webServer, clientSocket, args);
						break;
					case "/add_guest":
						AddGuest_route(webServer, clientSocket, args);
						break;
					case "/get_payments":
						GetPaymentTypes_route(webServer, clientSocket, args);
						break;
					case "/get_bonus_limits":
						GetBonusLimits_route(webServer, clientSocket, args);
						break;
					case "/set_order_to_bill":
						SetOrderToBill_route(webServer, clientSocket, args);
						break;
					// Unknown routes are logged as warnings and answered with 501 Not Implemented.
					default:
						Log.Warning("[RequestId-{requestId}] Route {Route} is not implemented.", requestId, args.RequestParams.Route);

						webServer.SendError(clientSocket, requestId, HttpStatusCode.NotImplemented,
							$"Route '{args.RequestParams.Route}' is not implemented.");
						break;
				}
			}
			catch (Exception ex)
			{
				// Catches what escapes the gates or a route method itself, for example a failure
				// inside a route's own SendError, and answers 500 with the message.
				Log.Error(ex, "[RequestId-{requestId}] {exMessage}", requestId, ex.Message);
				webServer.SendError(clientSocket, requestId, HttpStatusCode.InternalServerError, ex.Message);
			}
		}

		#endregion

		#region Error log writing

		/// <summary>
		/// Shared log format for route failures, tagged with the request id and the route name.
		/// </summary>
		private void WriteErrorLog(Exception ex, string requestId, string routeName) {
			Log.Error(
				ex,
				"[RequestId-{requestId}] При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}",
				requestId,
				routeName,
				ex.Message
			);
		}

		#endregion

		#region Private Route Method

		private void OrderToBill_route(WebServerEngine webServer, System.Net.Sockets.Socket clientSocket, RouteEventArgs args)
		{
			// Re-read here with the same default as in OnRoute, so this method's replies carry the
			// same id.
			var requestId = args.RequestParams.GetParam("requestId", Guid.Empty.ToString("N"));
			try
			{
				// A missing order_id falls back to Guid.Empty, which is still passed to the
				// action.
				var orderId = args.RequestParams.GetParam("order_id", Guid.Empty);
				OrderToBillAction(clientSocket, orderId, requestId);
			}
			catch (Exception ex)
			{
				// EntityAlreadyInUseException skips the error log but is still answered with 500
				// below.
				if (!(ex is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
				{
					WriteErrorLog(ex, requestId, "OrderToBill");
				}
				// OrderToBill and OrderPaymentLimit answer with a TemplateResponce holding the
				// exception type name and message, while the other routes send the bare message.
				webServer.SendError(
					clientSocket,
					requestId,
					HttpStatusCode.InternalServerError,
					new TemplateResponce
					{
						Status = ResponseStatus.Error,
						Error = ex.GetType().Name,
						ErrorMessage = ex.Message
					});
			}
		}

		private void OrderPaymentLimit_route(WebServerEngine webServer, System.Net.Sockets.Socket clientSocket, RouteEventArgs args)
		{
			var requestId = args.RequestParams.GetParam("requestId", Guid.Empty.ToString("N"));
			try
			{
				var orderId = args.RequestParams.GetParam("order_id", Guid.Empty);
				OrderPaymentLimitAction(clientSocket, orderId, requestId);
			}
			catch (Exception ex)
			{
				if (!(ex is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
				{
					WriteErrorLog(ex, requestId, "OrderPaymentLimit");
				}
				webServer.SendError(
					clientSocket,
					requestId,
					HttpStatusCode.InternalServerError,
					new TemplateResponce
					{
						Status = ResponseStatus.Error,
						Error = ex.GetType().Name,
						ErrorMessage = ex.Message
					});
			}
		}

		private void BonusesSpend_route(WebServerEngine webServer, System.Net.Sockets.Socket clientSocket, RouteEventArgs args)
		{
			var requestId = args.RequestParams.GetParam("requestId", Guid.Empty.ToString("N"));
			try
			{
				var orderId = args.RequestParams.GetParam("orderId", Guid.Empty);
				BonusesSpendAction(clientSocket, orderId, requestId);
			}
			catch (Exception ex)
			{
				if (!(ex is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
				{
					WriteErrorLog(ex, requestId, "BonusesSpend");
				}
				webServer.SendError(
					clientSocket,
					requestId,
					HttpStatusCode.InternalServerError,
					new TemplateResponce
					{
						Status = ResponseStatus.Error,
						Error = ex.GetType().Name,
						ErrorMessage = ex.Message
					});
			}
		}

		private void GetOrders_route(WebServerEngine webServer, System.Net.Sockets.Socket clientSocket, RouteEventArgs args)
		{
			var requestId = args.RequestParams.GetParam("requestId", Guid.Empty.ToString("N"));
			try
			{
				var orderId = args.RequestParams.GetParam("orderId", Guid.Empty);
				GetOrdersAction(clientSocket, orderId, requestId);
			}
			catch (Exception ex)
			{
				if (!(ex is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
				{
					WriteErrorLog(ex, requestId, "GetOrders");
				}
				webServer.SendError(
					clientSocket,
					requestId,
					HttpStatusCode.InternalServerError,
					ex.Message);
			}
		}

		private void AddGuest_route(WebServerEngine webServer, System.Net.Sockets.Socket clientSocket, RouteEventArgs args)
		{
			var requestId = args.RequestParams.GetParam("requestId", Guid.Empty.ToString("N"));
			try
			{
				var orderId = args.RequestParams.GetParam("orderId", Guid.Empty);
				// A missing guest parameter becomes an empty string rather than null.
				var guest = args.RequestParams.GetParam("guest", string.Empty);
				// A key given in the request wins; without one the connection config's key is
				// used.
				var key = args.RequestParams.GetParam("key", (string)null) ??
				          PluginContext.ConnectionConfig.Key;
				AddGuestAction(clientSocket, orderId, guest, key, requestId);
			}
			catch (Exception ex)
			{
				if (!(ex is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
				{
					WriteErrorLog(ex, requestId, "AddGuest");
				}
				webServer.SendError(
					clientSocket,
					requestId,
					HttpStatusCode.InternalServerError,
					ex.Message);
			}
		}

		private void GetPaymentTypes_route(WebServerEngine webServer, System.Net.Sockets.Socket clientSocket, RouteEventArgs args)
		{
			var requestId = args.RequestParams.GetParam("requestId", Guid.Empty.ToString("N"));
			try
			{
				GetPaymentTypesAction(clientSocket, requestId);
			}
			catch (Exception ex)
			{
				if (!(ex is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
				{
					WriteErrorLog(ex, requestId, "GetPaymentTypes");
				}
				webServer.SendError(
					clientSocket,
					requestId,
					HttpStatusCode.InternalServerError,
					ex.Message);
			}
		}

		private void GetBonusLimits_route(WebServerEngine webServer, System.Net.Sockets.Socket clientSocket, RouteEventArgs args)
		{
			var requestId = args.RequestParams.GetParam("requestId", Guid.Empty.ToString("N"));
			try
			{
				var orderId = args.RequestParams.GetParam("orderId", Guid.Empty);
				GetBonusLimitsAction(clientSocket, orderId, requestId);
			}
			catch (Exception ex)
			{
				if (!(ex is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
				{
					WriteErrorLog(ex, requestId, "GetBonusLimits");
				}
				webServer.SendError(
					clientSocket,
					requestId,
					HttpStatusCode.InternalServerError,
					ex.Message);
			}
		}

		private void SetOrderToBill_route(WebServerEngine webServer, System.Net.Sockets.Socket clientSocket, RouteEventArgs args)
		{
			var requestId = args.RequestParams.GetParam("requestId", Guid.Empty.ToString("N"));
			try
			{
				var orderId = args.RequestParams.GetParam("orderId", Guid.Empty);
				SetOrderToBillAction(clientSocket, orderId, requestId);
			}
			catch (Exception ex)
			{
				if (!(ex is Resto.Front.Api.Exceptions.EntityAlreadyInUseException))
				{
					WriteErrorLog(ex, requestId, "SetOrderToBill");
				}
				webServer.SendError(
					clientSocket,
					requestId,
					HttpStatusCode.InternalServerError,
					ex.Message);
			}
		}
		
		#endregion
	}
}
