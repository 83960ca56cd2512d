/*
 * Runs a local web server whose request handlers act on front-application orders: they print a
 * bill, report bonus and deposit payment limits, switch an order to bonus payment, list open
 * orders and payment types, and attach a guest. The constructor hands each handler method to the
 * WebServer as a callback, and Start, Restart and Stop forward to it. All handlers read shared
 * state from PluginContext: operations, credentials, POS config and payment clients. Each handler
 * answers on the client socket it is given, either with an OK body or with an error carrying an
 * HTTP status. The newer handlers wrap results in TemplateResponce, while the older ones build
 * anonymous JSON objects.
 */
namespace Plugin.EvbeNor.App.Handlers
{
    #region Using Directives

    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    using Clients.EvbeNor.Helpers;
    using Clients.IikoCard.Pos;
    using Clients.IikoCard.Pos.Exceptions;
    using Clients.IikoCard.Pos.Interfaces;

    using Newtonsoft.Json;

    using Plugin.EvbeNor.App.Extensions;
    using Plugin.EvbeNor.App.Extensions.Order;
    using Plugin.EvbeNor.App.Interfaces;
    using Plugin.EvbeNor.App.Models;
    using PluginContext = Plugin.EvbeNor.App.PluginContext;

    using RestSharp;

    using Resto.Front.Api;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Editors;
    using Resto.Front.Api.Exceptions;

    using Serilog;

    #endregion

    /// <summary>
    /// Сервер распечатки
    /// </summary>
    public class WebServerHandler : IWebServerHandler
    {
        /// <summary>
        /// Сервер веб-сокетов
        /// </summary>
        private WebServer WebServer { get; set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        public WebServerHandler()
        {
            // Each property receives a method group, so these private methods must keep the
            // signatures the WebServer's action properties declare.
            WebServer = new WebServer
            {
                OrderToBillAction = OrderToBill,
                OrderPaymentLimitAction = OrderPaymentLimit,
                BonusesSpendAction = BonusesSpend,
                GetOrdersAction = GetOrders,
                AddGuestAction = AddGuest,
                GetPaymentTypesAction = GetPaymentTypes,
                GetBonusLimitsAction = GetBonusLimits,
                SetOrderToBillAction = SetOrderToBill,
            };
        }

        /// <summary>
        /// Restart, Start and Stop only delegate to the wrapped WebServer with the given port.
        /// </summary>
        public void Restart(int port)
        {
            WebServer.Restart(port);
        }

        public void Start(int port)
        {
            WebServer.Start(port);
        }

        public void Stop()
        {
            WebServer.Stop();
        }

        /// <summary>
        /// Подбить заказ
        /// </summary>
        private void OrderToBill(Socket clientSocket, Guid orderId, string requestId)
        {
            // Credentials are needed by both print calls below.
            var credentials = PluginContext.Credentials;
            var operations = PluginContext.Operations;

            // A null result skips the main branch and ends in the 404 at the bottom of the method.
            IOrder order = operations.GetOrderById(orderId);

            // An order already in Bill status is answered with 400 before anything is printed, so
            // its bill cheque is not printed a second time.
            if (order != null && order.Status == OrderStatus.Bill) // заказ подбит
            {
                WebServer.WebServerEngine.SendError(
                    clientSocket,
                    requestId,
                    HttpStatusCode.BadRequest,
                    new TemplateResponce
                    {
                        Status = ResponseStatus.Error,
                        ErrorMessage = $"Order '{orderId}' status is already bill.",
                    });
                return;
            }

            if (order != null)
            {
                // Only cooking items still in New status are selected. For example, an order with
                // two items in other statuses and one New item sends only that one item to the
                // kitchen.
                var cookingItems = order
                    .Items
                    .OfType<IOrderCookingItem>()
                    .Where(i => i.Status == OrderItemStatus.New)
                    .ToList();

                if (cookingItems.Any())
                {
                    // Kitchen printing is skipped when the list is empty. When it runs, it happens
                    // before the bill cheque is printed.
                    operations.PrintOrderItems(order, cookingItems, credentials);
                }

                operations.PrintBillCheque(order, credentials);

                // Both limits are read after printing. A failure in either lookup is stored inside
                // that limit's envelope and does not abort the response. A missing deposit wallet
                // id is passed as Guid.Empty.
                var paymentLimit = GetPaymentLimit(order);
                var depositPaymentLimit = GetDepositPaymentLimit(order.Id, PluginContext.PosConfig.DepositWalletId ?? Guid.Empty);

                // The order object fetched earlier was read before printing. Re-reading it lets
                // the response carry the state after printing, and a null result is answered with
                // 404.
                order = order.TryGetCurrentVersion();

                if (order == null)
                {
                    WebServer.WebServerEngine.SendError(
                        clientSocket,
                        requestId,
                        HttpStatusCode.NotFound,
                        new TemplateResponce
                        {
                            Status = ResponseStatus.Error,
                            ErrorMessage = $"Order '{orderId}' not found.",
                        });
                    return;
                }

                // Success returns the refreshed order together with both limit envelopes. Either
                // envelope can still hold Status Error while the outer status is Completed.
                WebServer.WebServerEngine.Send_Ok(
                    clientSocket,
                    new TemplateResponce<OrderToBillResult>
                    {
                        Status = ResponseStatus.Completed,
                        Result = new OrderToBillResult
                        {
                            PaymentLimit = paymentLimit,
                            DepositPaymentLimit = depositPaymentLimit,
                            Order = order,
                        },
                    });

                return;
            }

            // Reached only when GetOrderById returned null.
            WebServer.WebServerEngine.SendError(
                clientSocket,
                requestId,
                HttpStatusCode.NotFound,
                new TemplateResponce
                {
                    Status = ResponseStatus.Error,
                    ErrorMessage = $"Order '{orderId}' not found.",
                });
        }

        /// <summary>
        /// Лимиты оплаты заказа
        /// </summary>
        private void OrderPaymentLimit(Socket clientSocket, Guid orderId, string requestId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);

            if (order != null)
            {
                // Limits are updated through the guest client first, so the GetPaymentLimit call
                // below reads them after the update.
                order.UpdatePaymentLimits(PluginContext.GuestClient, PluginContext.PosConfig, PluginContext.Operations);

                var paymentLimit = GetPaymentLimit(order);
                // Unlike OrderToBill, this handler does not print or refresh the order. The
                // response holds only the two limit envelopes.
                var depositPaymentLimit = GetDepositPaymentLimit(orderId, PluginContext.PosConfig.DepositWalletId ?? Guid.Empty);

                WebServer.WebServerEngine.Send_Ok(
                    clientSocket,
                    new TemplateResponce<OrderPaymentLimit>
                    {
                        Status = ResponseStatus.Completed,
                        Result = new OrderPaymentLimit
                        {
                            PaymentLimit = paymentLimit,
                            DepositPaymentLimit = depositPaymentLimit,
                        },
                    });
            }
            else
            {
                // This error response carries a TemplateResponce body, unlike the plain-string
                // errors of the older handlers.
                WebServer.WebServerEngine.SendError(
                    clientSocket,
                    requestId,
                    HttpStatusCode.NotFound,
                    new TemplateResponce
                    {
                        Status = ResponseStatus.Error,
                        ErrorMessage = $"Order '{orderId}' not found."
                    });
            }
        }

        /// <summary>
        /// Оплатить бонусами
        /// </summary>
        private void BonusesSpend(Socket clientSocket, Guid orderId, string requestId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);

            if (order != null)
            {
                // The order is fetched again by id and switched to bonus payment before the limits
                // are updated.
                PluginContext.Operations.GetOrderById(orderId).AsWithBonuses();
                
                order.UpdatePaymentLimits(PluginContext.GuestClient, PluginContext.PosConfig, PluginContext.Operations);

                // This reads the limit directly instead of through the guarded GetPaymentLimit
                // helper, so an exception here is not turned into an error envelope.
                var paymentLimit = order.GetPaymentLimit();

                order = order.TryGetCurrentVersion();

                if (order == null)
                {
                    WebServer.WebServerEngine.SendError(
                        clientSocket,
                        requestId,
                        HttpStatusCode.NotFound,
                        new TemplateResponce
                        {
                            Status = ResponseStatus.Error,
                            ErrorMessage = $"Order '{orderId}' not found.",
                        });
                    return;
                }

                // The bonus limit is copied into the iikoCard limit model. DepositPaymentLimit is
                // not filled in for this response, and the order is serialized under the property
                // name Order.
                WebServer.WebServerEngine.Send_Ok(
                    clientSocket,
                    new TemplateResponce<BonusesSpendData>
                    {
                        Status = ResponseStatus.Completed,
                        Result = new BonusesSpendData
                        {
                            PaymentLimit = new TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit>
                            {
                                Result = new Clients.IikoCard.Pos.Models.PaymentLimit
                                {
                                    MinSum = paymentLimit.MinSum,
                                    MaxSum = paymentLimit.MaxSum,
                                },
                            },
                            Order = order,
                        }
                    });
            }
            else
            {
                WebServer.WebServerEngine.SendError(
                    clientSocket,
                    requestId,
                    HttpStatusCode.NotFound,
                    new TemplateResponce
                    {
                        Status = ResponseStatus.Error,
                        ErrorMessage = $"Order '{orderId}' not found.",
                    });
            }
        }

        /// <summary>
        /// Получить заказы
        /// </summary>
        private void GetOrders(Socket clientSocket, Guid orderId, string requestId)
        {
            // Passing Guid.Empty as orderId turns off the id filter. In that case every open,
            // non-delivery order is returned; otherwise only the order with that id is returned.
            // Orders that have a CloseTime are dropped. For example, three open table orders and
            // one delivery order with Guid.Empty produce a count of "3".
            var orders = PluginContext
                .Operations
                .GetOrders(false, false)
                .Where(order => !(order is IDeliveryOrder))
                .Where(i => orderId == Guid.Empty || i.Id == orderId)
                .Where(i => !i.CloseTime.HasValue)
                .Select(i => new MobileOrder(i))
                .ToList();
            // The body holds string fields for status and count plus the mapped orders, and it is
            // sent as an OK response without TemplateResponce.
            WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes((new { status = "200", lenght = orders.Count.ToString(), items = orders }).ToJson()), "application/json; charset=utf-8");
        }

        /// <summary>
        /// Добавить гостя
        /// </summary>
        private void AddGuest(Socket clientSocket, Guid orderId, string guest, string key, string requestId)
        {
            // проверка  orderId
            if (orderId == Guid.Empty) // orderId = guid.Empty
            {
                // Rejected with 400 before the guest value is parsed or the order is looked up.
                WebServer.WebServerEngine.SendError(
                    clientSocket,
                    requestId,
                    HttpStatusCode.BadRequest,
                    "Value 'orderId' is not correct or empty.");
                return;
            }

            // проверка  guest
            if (guest == string.Empty) // guest = string.Empty
            {
                // Only an exact empty string is rejected here. Any other value goes on to the
                // format check.
                WebServer.WebServerEngine.SendError(
                    clientSocket,
                    requestId,
                    HttpStatusCode.BadRequest,
                    "Value 'guest' is not correct or empty.");
                return;
            }

            // определения формата guest
            if (!Regex.IsMatch(guest, @"(\d){8,}"))
            {
                // A guest value containing a run of eight or more digits anywhere, such as
                // "12345678", is used as is. Anything else is decrypted with the two parts of key
                // split at ':', so in that case key must contain a colon or indexing [1] throws.
                guest = Cryptography.Decrypt(guest, key.Split(':')[ 0 ], key.Split(':')[ 1 ]);
            }

            // вытаскиваем заказ
            var order = PluginContext.Operations.TryGetOrderById(orderId);

            // создаем боа
            IEditSession editSession = PluginContext.Operations.CreateEditSession();

            // выполняем
            try
            {
                // Writing and submitting the external data happens inside try, so a locked order
                // raising EntityAlreadyInUseException is answered with 500.
                if (order != null)
                {
                    // The order is passed to the edit session, and SubmitChanges applies the
                    // change with the plugin's operations and credentials.
                    editSession.AddOrderExternalData("testkey", "value", true, order);
                    editSession.SubmitChanges(PluginContext.Operations, PluginContext.Credentials);
                }
                else
                {
                    // A missing order is answered with 400 here, after the edit session has been
                    // created.
                    WebServer.WebServerEngine.SendError(
                        clientSocket,
                        requestId,
                        HttpStatusCode.BadRequest,
                        "Order is null when trying to add external data.");
                    return;
                }
            }
            catch (EntityAlreadyInUseException exception)
            {
                WebServer.WebServerEngine.SendError(
                    clientSocket,
                    requestId,
                    HttpStatusCode.InternalServerError,
                    exception.Message);
                return;
            }

            // The order is non-null here, because the null case returned. An order past New that
            // already has customers is refused. A New order may receive another guest, and an
            // order without customers may receive one in any status. The check uses the order
            // object read before the edit.
            if (order.Status != OrderStatus.New && (order.CustomerIds?.Any() ?? false))
            {
                WebServer.WebServerEngine.SendError(
                    clientSocket,
                    requestId,
                    HttpStatusCode.BadRequest,
                    "When re-adding guest, order must be in status 'New'");
                return;
            }

            // DoCheckin attaches the guest to the order by id; its out result is discarded.
            OrderExtensions.DoCheckin(orderId, guest, out _);

            // пауза секунду, чтобы подтянулся чек, если есть
            Thread.Sleep(TimeSpan.FromSeconds(1));
            // The order is re-read after the one-second pause, so the response reflects any
            // changes made by the checkin.
            order = PluginContext.Operations.TryGetOrderById(orderId);
            
            // hasGuest is always true in this response, whatever DoCheckin produced.
            WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes((new { status = "200", orderId = orderId, order = order, hasGuest = true }).ToJson()), "application/json; charset=utf-8");
        }

        /// <summary>
        /// Получить типы оплат
        /// </summary>
        private void GetPaymentTypes(Socket clientSocket, string requestId)
        {
            // The full payment-type list is serialized as returned; orderId and requestId play no
            // part.
            WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(PluginContext.Operations.GetPaymentTypes().ToJson()), "application/json; charset=utf-8");
        }

        /// <summary>
        /// Получить бонусные лимиты
        /// </summary>
        private void GetBonusLimits(Socket clientSocket, Guid orderId, string requestId)
        {
            // The order is not checked for null. A null order makes GetPaymentLimitOld throw on
            // order.Status inside its try, which yields status 400 in both limit fields.
            var order = PluginContext.Operations.GetOrderById(orderId);
            var paymentLimit = this.GetPaymentLimitOld(order);
            // Serialized without indentation, and hasGuest is fixed at true.
            string json = (new { status = "200", orderId = orderId.ToString(), order = order, paymentLimit = paymentLimit, hasGuest = true}).ToJson(Newtonsoft.Json.Formatting.None);
            WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(json), "application/json; charset=utf-8");
        }

        /// <summary>
        /// Подбить счет (старый метод)
        /// </summary>
        private void SetOrderToBill(Socket clientSocket, Guid orderId, string requestId)
        {
            var credentials = PluginContext.Credentials;
            var operations = PluginContext.Operations;

            // Searches the full order list. SingleOrDefault throws if two orders share the id.
            // Errors in this handler are plain strings, not TemplateResponce bodies.
            IOrder order = operations.GetOrders(false, false).SingleOrDefault(x => x.Id == orderId);

            if (order != null && order.Status == OrderStatus.Bill) // заказ подбит
            {
                this.WebServer.WebServerEngine.SendError(
                    clientSocket,
                    requestId,
                    HttpStatusCode.BadRequest,
                    $"Order '{orderId}' status is already bill.");
                return;
            }

            if (order != null)
            {
                // печатаем кухню
                var newCookingItems = order.Items.OfType<IOrderCookingItem>().Where(i => i.Status == OrderItemStatus.New).ToList();

                if (newCookingItems.Any())
                {
                    operations.PrintOrderItems(order, newCookingItems, credentials);
                }

                // печатаем чек
                operations.PrintBillCheque(order, credentials);

                // Re-read after printing so the response shows the new status; Single throws if
                // the order is no longer in the list.
                order = operations.GetOrders(false, false).Single(x => x.Id == orderId);

                // Unlike OrderToBill, this response carries no payment limits.
                this.WebServer.WebServerEngine.SendOkResponse(
                    clientSocket,
                    Encoding.UTF8.GetBytes(new
                    {
                        status = "200",
                        orderId = orderId,
                        order = order,
                        hasGuest = true,
                    }.ToJson()),
                    "application/json; charset=utf-8");
            }
            else
            {
                this.WebServer.WebServerEngine.SendError(
                    clientSocket,
                    requestId,
                    HttpStatusCode.NotFound,
                    $"Order '{orderId}' not found.");
            }
        }

        /// <summary>
        /// Получить лимиты платежей по депозитным баллам
        /// </summary>
        private TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit> GetDepositPaymentLimit(Guid orderId, Guid walletId)
        {
            // Every failure becomes an Error envelope that names the exception type, so
            // OrderToBill and OrderPaymentLimit always receive an envelope to place in their
            // result.
            try
            {
                var paymentClient = PluginContext.PaymentClient;
                // walletId is Guid.Empty when no deposit wallet is configured.
                Clients.IikoCard.Pos.Models.PaymentLimit paymentLimit = paymentClient.GetPaymentLimit(orderId, walletId);
                return new TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit>
                {
                    Status = ResponseStatus.Completed,
                    Result = paymentLimit,
                };
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                return new TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit>
                {
                    Status = ResponseStatus.Error,
                    Error = nameof(System.Security.Authentication.AuthenticationException),
                    ErrorMessage = ex.Message,
                };
            }
            catch (WalletIdNotFoundException ex)
            {
                return new TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit>
                {
                    Status = ResponseStatus.Error,
                    Error = nameof(WalletIdNotFoundException),
                    ErrorMessage = ex.Message,
                };
            }
            catch (PaymentLimitNotFoundException ex)
            {
                return new TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit>
                {
                    Status = ResponseStatus.Error,
                    Error = nameof(PaymentLimitNotFoundException),
                    ErrorMessage = ex.Message,
                };
            }
            catch (Exception ex)
            {
                // EntityAlreadyInUseException is returned like any other error but is not logged.
                // The three specific exceptions above are not logged either; only the remaining
                // types reach Log.Error.
                if (!(ex is EntityAlreadyInUseException))
                {
                    Log.Error(ex, ex.Message);
                }

                return new TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit>
                {
                    Status = ResponseStatus.Error,
                    Error = ex.GetType().Name,
                    ErrorMessage = ex.Message,
                };
            }
        }

        /// <summary>
        /// Получить лимиты платежей по бонусам
        /// </summary>
        private TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit> GetPaymentLimit(IOrder order)
        {
            try
            {
                // Converts the bonus limit from the EvbeNor model to the iikoCard model, so bonus
                // and deposit limits share one response shape.
                Clients.EvbeNor.Models.PaymentLimit bitLimits = order.GetPaymentLimit();
                Clients.IikoCard.Pos.Models.PaymentLimit iikoCardLimits = new Clients.IikoCard.Pos.Models.PaymentLimit
                {
                    MaxSum = bitLimits.MaxSum,
                    MinSum = bitLimits.MinSum
                };
                return new TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit>
                {
                    Status = ResponseStatus.Completed,
                    Result = iikoCardLimits,
                };
            }
            catch (Exception exception)
            {
                // Any exception, including one from a null order, becomes an Error envelope
                // carrying the exception type name, and it is not logged.
                return new TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit>
                {
                    Status = ResponseStatus.Error,
                    Error = exception.GetType().Name,
                    ErrorMessage = exception.Message,
                };
            }
        }

        /// <summary>
        /// Получить лимиты платежей по бонусам (старый метод)
        /// </summary>
        private object GetPaymentLimitOld(IOrder order)
        {
            // Every path below assigns all eight values: the order is not in Bill or Closed, the
            // limits are fetched, or an exception occurs.
            int depositStatus;
            decimal depositMaxSum;
            decimal depositMinSum;
            string depositMessage;
            int bonusesStatus;
            decimal bonusesMaxSum;
            decimal bonusesMinSum;
            string bonusesMessage;

            try
            {
                // Only Closed or Bill orders are queried. A New order, for example, gets status
                // 505 and zero sums for both the deposit and the bonus limit.
                if (order.Status != OrderStatus.Closed && order.Status != OrderStatus.Bill)
                {
                    depositMinSum = bonusesMinSum = default;
                    depositMaxSum = bonusesMaxSum = default;
                    depositStatus = bonusesStatus = 505;
                    depositMessage = bonusesMessage = "Невозможно получить бонусные лимиты так как заказ не 'Пречек'";
                }
                else
                {
                    // Waits one second before reading limits, which blocks the thread that serves
                    // the request.
                    Thread.Sleep(1000);
                    
                    var bitLimits = order.GetPaymentLimit();
                    var bonusesLimits = new Clients.IikoCard.Pos.Models.PaymentLimit
                    {
                        MinSum = bitLimits.MinSum,
                        MaxSum = bitLimits.MaxSum
                    };

                    var paymentClient = PluginContext.PaymentClient;
                    // A null result from the payment client gives deposit status 404 with zero
                    // sums; otherwise the deposit status is 200 and the client's sums are used.
                    var iikoCardLimits = paymentClient.GetPaymentLimit(order.Id, PluginContext.PosConfig.DepositWalletId ?? Guid.Empty);

                    if (iikoCardLimits == null)
                    {
                        depositMaxSum = default;
                        depositMinSum = default;
                        depositStatus = 404;
                        depositMessage = "Невозможно получить бонусные лимиты так как POS cервер не отвечает";
                    }
                    else
                    {
                        depositMaxSum = iikoCardLimits.MaxSum;
                        depositMinSum = iikoCardLimits.MinSum;
                        depositStatus = 200;
                        depositMessage = "Бонусные лимиты получены успешно";
                    }

                    if (bonusesLimits == null)
                    {
                        bonusesMaxSum = default;
                        bonusesMinSum = default;
                        bonusesStatus = 404;
                        bonusesMessage = "Невозможно получить бонусные лимиты так как POS cервер не отвечает";
                    }
                    else
                    {
                        bonusesMaxSum = bonusesLimits.MaxSum;
                        bonusesMinSum = bonusesLimits.MinSum;
                        bonusesStatus = 200;
                        bonusesMessage = "Бонусные лимиты получены успешно";
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception sets both statuses to 400, zeroes both pairs of sums and copies
                // the exception text into both messages.
                Log.Error(
                    exception,
                    exception.Message);

                depositMaxSum = bonusesMaxSum = default;
                depositMinSum = bonusesMinSum = default;
                depositStatus = bonusesStatus = 400;
                depositMessage = bonusesMessage = exception.Message;
            }

            // Returned as an anonymous object, so the JSON built in GetBonusLimits uses these
            // property names as they stand.
            return new
            {
                DepositStatus = depositStatus,
                BonusesStatus = bonusesStatus,
                DepositMessage = depositMessage,
                BonusesMessage = bonusesMessage,
                DepositMaxSum = depositMaxSum,
                BonusesMaxSum = bonusesMaxSum,
                DepositMinSum = depositMinSum,
                BonusesMinSum = bonusesMinSum,
            };
        }
    }
}
