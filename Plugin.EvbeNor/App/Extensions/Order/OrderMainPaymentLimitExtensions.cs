/*
 * Keeps a bonus payment limit on each order as external data under the key "MainPaymentLimit" and
 * refreshes it from a loyalty service. UpdatePaymentLimits fetches the wallet for the configured
 * wallet id under a timeout-wrapped retry policy and stores the guest's balance for the matching
 * program when a phone is known. It then writes the wallet's limit through SetMainPaymentLimit,
 * which goes through TrySetExternalData. Timeouts, lookup errors and other failures while
 * refreshing are logged and replaced by a zero limit (MinSum and MaxSum of 0), and the order is
 * returned instead of the error.
 */
using System;
using System.Linq;

using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

using Clients.IikoCard.Pos.Models;
using Clients.IikoCard.Pos.Exceptions;
using Clients.IikoCard.Pos.Enum;

using Polly;
using Polly.Timeout;

using Clients.IikoCard.Pos.Interfaces;
using Plugin.EvbeNor.App.Extensions.Order;
using System.Threading;
using Resto.Front.Api.Exceptions;
using Plugin.EvbeNor.App.Interfaces;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    public static class OrderMainPaymentLimitExtensions
    {
        private const string MainPaymentLimitKey = "MainPaymentLimit";

        public static IOrder SetMainPaymentLimit(this IOrder order, PaymentLimit paymentLimit, IOperationService operationService)
        {
            return order.TrySetExternalData(MainPaymentLimitKey, paymentLimit, operationService);
        }

        /// <summary>
        /// Reads through GetExternalData, so a limit parked in the app cache takes precedence; a
        /// missing limit or any error yields null.
        /// </summary>
        public static PaymentLimit GetMainPaymentLimit(this Resto.Front.Api.Data.Orders.IOrder order)
        {
            try
            {
                return order.GetExternalData<PaymentLimit>(MainPaymentLimitKey, PluginContext.Operations);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, ex.Message);
                return null;
            }
        }

        public static IOrder UpdatePaymentLimits(this IOrder order, IGuestClient guestClient, IPosConfig posConfig, IOperationService operationService)
        {
            try
            {
                // Retries wallet lookups that fail with WalletIdNotFoundException or, through
                // OrInner, PaymentLimitNotFoundException, up to ten more times with 500 ms waits.
                var policyRetry = Policy.Handle<WalletIdNotFoundException>()
                    .OrInner<PaymentLimitNotFoundException>().WaitAndRetry(
                    10,
                    item => TimeSpan.FromMilliseconds(500),
                    (ex, timeSpan, retryNumber, context) =>
                    {
                        Serilog.Log.Information("Get limits failed. Error: {Error}. " + "Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}. ",
                            ex.GetType().Name, timeSpan, retryNumber);
                    });
                // Policy.Timeout(3) means three seconds. Because it wraps the retry policy below,
                // the limit applies to the whole sequence of attempts, not to each one.
                var policyTimeout = Policy.Timeout(3);
                // Refreshes the order first; if it no longer exists, null is returned and nothing
                // is written.
                order = order.TryGetCurrentVersion();

                if (order is null)
                {
                    return null;
                }
                // IsEnabled is nullable, and an unset value counts as disabled, leaving any
                // existing limit untouched.
                if (!posConfig.IsEnabled.GetValueOrDefault())
                {
                    Serilog.Log.Information("Обращение к POS пропущено так как POS отключен в конфигурации плагина.");
                    return order;
                }

                // Without a configured wallet id, nothing is fetched or written and the order is
                // returned as is.
                Guid? mainWalletId = posConfig.WalletId;
                if (mainWalletId.HasValue)
                {
                    // Blocks the calling thread for one second before every wallet lookup.
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    Serilog.Log.Information("Для поиска будет использован WalletId со значением: {WalletId}", mainWalletId);

                    var applicableMarketingCampaignInfo = policyTimeout.Wrap(policyRetry).Execute(() => order.GetWallet(mainWalletId.Value));
                    var programName = applicableMarketingCampaignInfo.ProgramName;
                    var paymentLimit = applicableMarketingCampaignInfo.PaymentLimit;
                    // Uses the main phone of the order's customer; with no customer or no main
                    // phone, the balance step is skipped.
                    var guestPhone = order.GetCustomer(operationService)?.Phones.FirstOrDefault(item => item.IsMain)?.Value;
                    if (!string.IsNullOrWhiteSpace(guestPhone))
                    {
                        // Takes the balance of the guest wallet whose name matches the campaign's
                        // program name, ignoring case (program "Bonus" matches wallet "BONUS"); it
                        // is 0 when no wallet matches.
                        var balance = guestClient.GetWallets(guestPhone, SearchScopeMode.Code).Data.Wallets?.FirstOrDefault(item => item.Name.Equals(programName, StringComparison.OrdinalIgnoreCase))?.Balance ?? 0.0m;
                        order.SetClientBalance(balance, operationService);
                    }
                    // The limit is written even when the balance step was skipped.
                    order.SetMainPaymentLimit(paymentLimit, operationService);           
                }
                return order;
            }
            catch (Resto.Front.Api.Exceptions.AuthenticationException)
            {
                // An authentication failure returns the order without writing any limit.
                return order;
            }
            catch (TimeoutRejectedException ex)
            {
                Serilog.Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(TimeoutRejectedException));
                // A timeout stores a zero limit so that the order carries a limit of 0 rather than
                // whatever it held before.
                order.SetMainPaymentLimit(new PaymentLimit { MaxSum = 0, MinSum = 0 }, operationService);
                return order;
            }
            catch (WalletIdNotFoundException ex)
            {
                Serilog.Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(WalletIdNotFoundException));
                order.SetMainPaymentLimit(new PaymentLimit { MaxSum = 0, MinSum = 0 }, operationService);
                return order;
            }
            catch (PaymentLimitNotFoundException ex)
            {
                Serilog.Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(PaymentLimitNotFoundException));
                order.SetMainPaymentLimit(new PaymentLimit { MaxSum = 0, MinSum = 0 }, operationService);
                return order;
            }
            catch (Exception ex)
            {
                // Any other failure is logged as a warning and also resets the limit to zero; an
                // exception thrown by that write itself propagates.
                Serilog.Log.Warning(ex, "Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ErrorMessage}", order.Number, order.Id, ex.Message);
                order.SetMainPaymentLimit(new PaymentLimit { MaxSum = 0, MinSum = 0 }, operationService);
                return order;
            }
        }
    }
}
