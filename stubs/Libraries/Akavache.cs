// Stand-in for Akavache: a key-value blob cache whose keys keep their creation time, held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Newtonsoft.Json;

namespace Akavache
{
    public interface IBlobCache
    {
        IObservable<Unit> InsertObject<T>(string key, T value);

        IObservable<T> GetObject<T>(string key);

        IObservable<Unit> Invalidate(string key);

        IObservable<Unit> InvalidateAll();

        IObservable<IEnumerable<string>> GetAllKeys();

        IObservable<DateTimeOffset?> GetObjectCreatedAt<T>(string key);
    }

    public class InMemoryBlobCache : IBlobCache
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, (string Json, DateTimeOffset CreatedAt)> _entries = new Dictionary<string, (string Json, DateTimeOffset CreatedAt)>();
        private readonly IScheduler _scheduler;

        public InMemoryBlobCache(IScheduler scheduler = null)
        {
            _scheduler = scheduler ?? Scheduler.Default;
        }

        /// <summary>
        /// Takes no expiration, so an entry stays until it is invalidated, unlike Akavache's
        /// InsertObject, which also accepts an optional absolute expiration.
        /// </summary>
        public IObservable<Unit> InsertObject<T>(string key, T value)
        {
            var json = JsonConvert.SerializeObject(value);
            lock (_sync)
            {
                _entries[key] = (json, _scheduler.Now);
            }

            return Observable.Return(Unit.Default);
        }

        public IObservable<T> GetObject<T>(string key)
        {
            lock (_sync)
            {
                if (!_entries.TryGetValue(key, out var entry))
                {
                    return Observable.Throw<T>(new KeyNotFoundException($"The given key '{key}' was not present in the cache."));
                }

                return Observable.Return(JsonConvert.DeserializeObject<T>(entry.Json));
            }
        }

        public IObservable<Unit> Invalidate(string key)
        {
            lock (_sync)
            {
                _entries.Remove(key);
            }

            return Observable.Return(Unit.Default);
        }

        public IObservable<Unit> InvalidateAll()
        {
            lock (_sync)
            {
                _entries.Clear();
            }

            return Observable.Return(Unit.Default);
        }

        public IObservable<IEnumerable<string>> GetAllKeys()
        {
            lock (_sync)
            {
                return Observable.Return<IEnumerable<string>>(_entries.Keys.ToList());
            }
        }

        public IObservable<DateTimeOffset?> GetObjectCreatedAt<T>(string key)
        {
            lock (_sync)
            {
                return Observable.Return(_entries.TryGetValue(key, out var entry) ? entry.CreatedAt : (DateTimeOffset?)null);
            }
        }
    }
}
