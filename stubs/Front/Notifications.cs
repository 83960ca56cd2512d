// Stand-in for iikoFront's event plumbing (the host side): subjects the host raises, a failing plug-in handler is logged.
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Resto.Front.Api;

namespace Stubs.Front
{
    public sealed class Notification<T> : IObservable<T>
    {
        private readonly object _sync = new object();
        private readonly List<IObserver<T>> _observers = new List<IObserver<T>>();
        private readonly string _name;
        private readonly ILog _log;

        public Notification(string name, ILog log)
        {
            _name = name;
            _log = log;
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (_sync)
            {
                _observers.Add(observer);
            }

            return Disposable.Create(() =>
            {
                lock (_sync)
                {
                    _observers.Remove(observer);
                }
            });
        }

        public void Raise(T value)
        {
            List<IObserver<T>> observers;
            lock (_sync)
            {
                observers = new List<IObserver<T>>(_observers);
            }

            foreach (var observer in observers)
            {
                try
                {
                    observer.OnNext(value);
                }
                catch (Exception e)
                {
                    _log.Error($"A plug-in handler of {_name} failed: {e.Message}", e);
                }
            }
        }
    }

    public sealed class CallbackNotification<TArg, TResult> : ICallbackNotification<TArg, TResult>
    {
        private readonly object _sync = new object();
        private readonly List<Func<TArg, TResult>> _callbacks = new List<Func<TArg, TResult>>();
        private readonly string _name;
        private readonly ILog _log;

        public CallbackNotification(string name, ILog log)
        {
            _name = name;
            _log = log;
        }

        public IDisposable Subscribe(Func<TArg, TResult> callback)
        {
            lock (_sync)
            {
                _callbacks.Add(callback);
            }

            return Disposable.Create(() =>
            {
                lock (_sync)
                {
                    _callbacks.Remove(callback);
                }
            });
        }

        public List<TResult> Invoke(TArg arg)
        {
            List<Func<TArg, TResult>> callbacks;
            lock (_sync)
            {
                callbacks = new List<Func<TArg, TResult>>(_callbacks);
            }

            var results = new List<TResult>();
            foreach (var callback in callbacks)
            {
                try
                {
                    results.Add(callback(arg));
                }
                catch (Exception e)
                {
                    _log.Error($"A plug-in handler of {_name} failed: {e.Message}", e);
                }
            }

            return results;
        }
    }
}
