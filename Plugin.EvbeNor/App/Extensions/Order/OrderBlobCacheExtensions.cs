/*
 * Wraps an Akavache IBlobCache with blocking helpers that store, read and remove per-order values
 * under the composite key "{key}-{orderId}". It also has two cache-wide sweeps: one invalidates
 * everything and one removes entries older than a threshold. Every per-order helper builds the key
 * the same way, so CacheGet or CacheClear finds a value written by CacheInsert only when both the
 * key object and the order id match. Errors are logged through Serilog and not rethrown, so
 * callers see only a default value or nothing.
 */
using Akavache;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive.Linq;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    public static class OrderBlobCacheExtensions
    {
        public static void CacheInsert<T>(this Guid orderId, object key, T data, IBlobCache cache)
        {
            // The key object is formatted with its ToString, so key "ParentOrderId" and an order
            // id give "ParentOrderId-<guid>"; CacheGet and CacheClear must build the identical
            // string.
            var cacheKey = $"{key}-{orderId}";
            var sw = Stopwatch.StartNew();
            try
            {
                // The observable returned by InsertObject is not waited on here, so the logged
                // time covers issuing the insert.
                cache.InsertObject(cacheKey, data);
                Log.Information("По ключу {CacheKey} было записано значение {Data} | Затраченное время: {Sw} сек.", cacheKey, data.ToString(), sw.Elapsed.TotalSeconds);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "При записи в локальный кэш по ключу {CacheKey} произошла ошибка: {ErrorMessage}", cacheKey, ex.Message);
            }
        }

        /// <summary>
        /// Blocks until the value arrives. With a timeout of N seconds, a read that takes longer
        /// fails after N seconds and, like any error other than a missing key, is logged and turned
        /// into default(T). A missing key returns default without logging, for example null when T
        /// is Guid?.
        /// </summary>
        public static T CacheGet<T>(this Guid orderId, object key, IBlobCache cache, int? timeout = default)
        {
            var cacheKey = $"{key}-{orderId}";
            try
            {
                if (timeout.HasValue)
                {
                    return cache.GetObject<T>(cacheKey).Timeout(TimeSpan.FromSeconds(timeout.Value)).Wait();
                }

                return cache.GetObject<T>(cacheKey).Wait();
            }
            catch (KeyNotFoundException)
            {
                return default;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "При получении данных из локального кэша по ключу {CacheKey} произошла ошибка: {ErrorMessage}", cacheKey, ex.Message);
                return default;
            }
        }

        public static void CacheClear(this Guid orderId, object key, IBlobCache cache)
        {
            var cacheKey = $"{key}-{orderId}";
            var sw = Stopwatch.StartNew();
            try
            {
                // A missing key is handled silently by the KeyNotFoundException branch; other
                // errors are logged and not rethrown.
                cache.Invalidate(cacheKey);
                Log.Information("По ключу {CacheKey} было удалено значение | Затраченное время: {Sw} сек.", cacheKey, sw.Elapsed.TotalSeconds);
            }
            catch (KeyNotFoundException)
            {
                // no data to erase
            }
            catch (Exception ex)
            {
                Log.Error(ex, "При удалении данных из локального кэша по ключу {CacheKey} произошла ошибка: {ErrorMessage}", cacheKey, ex.Message);
            }
        }

        public static void CacheClearAll(this IBlobCache cache)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // Any failure is logged and swallowed, so callers cannot tell whether the cache
                // was actually emptied.
                cache.InvalidateAll();
                Log.Information("Локальный кэш был польностью отчищен | Затраченное время: {Sw} сек.", sw.Elapsed.TotalSeconds);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "При полной отчистке локального кэша произошла ошибка: {ErrorMessage}", ex.Message);
                return;
            }
        }

        public static void CacheClearOldData(this IBlobCache cache, TimeSpan staleThreshold)
        {
            var sw = Stopwatch.StartNew();
            // The cutoff is now minus the threshold: with a 48-hour threshold at noon, entries
            // created before noon two days earlier are removed.
            var timeStampToDelete = DateTimeOffset.Now.Subtract(staleThreshold);
            try
            {
                var allKeys = cache.GetAllKeys().Wait();
                var removedKeysCount = 0;
                foreach (var key in allKeys)
                {
                    // Each key costs one blocking creation-time lookup, and entries with no
                    // recorded creation time are kept.
                    var createdAt = cache.GetObjectCreatedAt<DateTimeOffset?>(key).Wait();
                    if (createdAt is null)
                    {
                        continue;
                    }
                    if (createdAt.Value < timeStampToDelete)
                    {
                        cache.Invalidate(key);
                        removedKeysCount++;
                    }
                }    
                // If an exception aborts the loop, keys already invalidated stay removed, the
                // remaining keys are not checked, and no summary is logged.
                Log.Information("Было удалено {KeysCount} ключей, созданных ранее чем {Hours} часов назад | Затраченное время: {Sw} сек.", removedKeysCount, staleThreshold.TotalHours, sw.Elapsed.TotalSeconds);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "При удалении данных из локального кэша по временному промежутку произошла ошибка: {ErrorMessage}", ex.Message);
            }
        }
    }
}
