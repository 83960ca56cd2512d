/*
 * Stores typed values on an order as JSON external data under a string key, with an in-process
 * LazyCache fallback for writes that cannot reach the order. TrySetExternalData wraps
 * SetExternalData in a Polly retry. If the order stays locked by another user, it parks the value
 * in the app cache under "{key}-{orderId}"; after a successful write it removes that parked entry.
 * GetExternalData reads the cache first and queries the order only when nothing is parked, so a
 * pending cached value wins over what is stored on the order.
 */
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Models;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;
using System;
using System.Runtime.Remoting;
using Exception = System.Exception;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    public static class OrderExternalDataExtensions
    {
        /// <summary>
        /// Forwards to the generic overload with T = object. TrySetExternalData uses it to clear
        /// entries by passing null, since the cache key does not depend on T.
        /// </summary>
        public static IOrder SetExternalDataToCache(this IOrder order, string key, OrderExternalData<object> data, IAppCache appCache)
            => SetExternalDataToCache<object>(order, key, data, appCache);

        public static IOrder SetExternalDataToCache<T>(this IOrder order, string key, OrderExternalData<T> data, IAppCache appCache)
        {
            try
            {
                // A null payload means clear: the cached entry for this order and key is removed
                // instead of stored.
                if (data == null)
                {
                    appCache.Remove($"{key}-{order.Id}");
                }
                else
                {
                    // The sliding expiration keeps an entry alive until two days pass without it
                    // being read.
                    appCache.Add($"{key}-{order.Id}", data, new MemoryCacheEntryOptions
                    {
                        SlidingExpiration = TimeSpan.FromDays(2)
                    });

                    Log.Information("Set external data cache to order {OrderNum}:{OrderId} key:{Key} data:{@Data}", order.Number, order.Id, key,
                        data);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "External data cache not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, data, ex.Message);
            }
            // Returns the same order so calls can be chained; cache failures are logged and never
            // surface.
            return order;
        }

        public static OrderExternalData<T> GetExternalDataFromCache<T>(this IOrder order, string key, IAppCache appCache)
        {
            try
            {
                // Returns null when nothing is cached for this order and key, which
                // GetExternalData treats as a cache miss.
                return appCache.Get<OrderExternalData<T>>($"{key}-{order.Id}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "External data cache not get from order {OrderNum}:{OrderId} key:{Key}: {ErrorMessage}", order.Number, order.Id, key, ex.Message);
                return null;
            }
        }

        public static IOrder TrySetExternalData<T>(this IOrder order, string key, T data, IOperationService operationService)
        {
            if (order is null)
            {
                return order;
            }

            var appCache = PluginContext.AppCache;
            var externalData = new OrderExternalData<T> { Data = data };
            // When the order is locked or was modified concurrently, the write gets up to five
            // more attempts 200 ms apart, six in total; if the sixth also fails, the exception
            // reaches the catch blocks below.
            var retryPolicy = Policy
                .Handle<Resto.Front.Api.Exceptions.EntityAlreadyInUseException>()
                .Or<Resto.Front.Api.Exceptions.EntityModifiedException>()
                .WaitAndRetry(
                    5,
                    item => TimeSpan.FromMilliseconds(200),
                    (ex, timeSpan, retryNumber, context) =>
                    {
                        Log.Information("Set external data failed. ErrorType={ErrorType}. ErrorMessage={ErrorMessage}. " + "Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}."
                            , ex.GetType(), ex.Message, timeSpan, retryNumber);
                    });

            try
            {
                retryPolicy.Execute(() =>
                {
                    // SetExternalData returns null when the order is gone or closed, so
                    // externalData can end up null here.
                    externalData = order.SetExternalData(key, data, operationService);
                });
                // After a successful write, any value parked by an earlier locked attempt is
                // dropped so that reads fall through to the order itself.
                order.SetExternalDataToCache(key, null, appCache);
            }
            catch (RemotingException)
            {
                try
                {
                    // On a remoting failure, the whole retry sequence is repeated with the
                    // operation service from PluginContext instead of the one passed in.
                    retryPolicy.Execute(() =>
                    {
                        externalData = order.SetExternalData(key, data, Resto.Front.Api.PluginContext.Operations);
                    });
                    order.SetExternalDataToCache<OrderExternalData<T>>(key, null, PluginContext.AppCache);
                }
                catch(Resto.Front.Api.Exceptions.EntityAlreadyInUseException)
                {
                    // externalData still holds the wrapper built before the attempts, because a
                    // failed call never assigns it, so the intended value is what gets parked.
                    order.SetExternalDataToCache(key, externalData, appCache);
                }
            }
            catch(Resto.Front.Api.Exceptions.EntityAlreadyInUseException)
            {
                // The order is still locked after all retries, so the value is kept in the app
                // cache, where GetExternalData will find it.
                order.SetExternalDataToCache(key, externalData, appCache);
            }
            catch(Exception ex)
            {
                // Any other failure is logged with the order number and id and then rethrown to
                // the caller.
                Log.Error(ex, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, externalData, ex.Message);
                throw;
            }
            return order;
        }

        public static OrderExternalData<T> SetExternalData<T>(this IOrder order, string key, T data, IOperationService operationService)
        {
            // Re-reads the latest order revision; an order that has vanished or is closed makes
            // the method return null without writing.
            order = order.TryGetCurrentVersion();
            if (order is null)
            {
                return null;
            }
            if (order.Status is OrderStatus.Closed)
            {
                return null;
            }

            var element = new OrderExternalData<T> { Data = data };
            // The wrapper is serialized, not the bare value, so readers must deserialize into
            // OrderExternalData<T>.
            var jsonElement = element.ToJson();
            try
            {
                var session = operationService.CreateEditSession();
                session.AddOrderExternalData(key, jsonElement, true, order);
                session.SubmitChanges(operationService, PluginContext.Credentials);
            }
            catch (RemotingException remotingException)
            {
                // A remoting failure on the given service is logged and the same edit is submitted
                // once through PluginContext.Operations; a second failure propagates.
                Log.Information(remotingException.Message);

                var editSession = PluginContext.Operations.CreateEditSession();
                editSession.AddOrderExternalData(key, jsonElement, true, order);
                editSession.SubmitChanges(PluginContext.Operations, PluginContext.Credentials);
            }

            Log.Information("Set external data to order {OrderNum}:{OrderId} key:{Key} data:{@Data}", order.Number, order.Id, key, element);
            return element;
        }

        public static T GetExternalData<T>(this IOrder order, string key, IOperationService operationService)
        {
            var cachedData = order.GetExternalDataFromCache<T>(key, PluginContext.AppCache);
            if (cachedData is null)
            {
                try
                {
                    // A missing entry becomes "{}", which deserializes to a wrapper with no Data,
                    // so the caller receives the type's default, for example null for a
                    // PaymentLimit.
                    var rawData = operationService.TryGetOrderExternalDataByKey(order, key) ?? "{}";
                    return rawData.FromJson<OrderExternalData<T>>().Data;
                }
                catch (Resto.Front.Api.Exceptions.EntityNotFoundException)
                {
                    return default;
                }
            }
            // A cached value is returned without looking at the order, even if the order holds
            // different data.
            return cachedData.Data;
        }

    }
}
