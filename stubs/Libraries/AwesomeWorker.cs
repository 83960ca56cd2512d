// Stand-in for Awesome.Worker.Base: a worker that runs Elapsed every interval on a timer until disposed.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    public abstract class BaseWorker : IDisposable
    {
        private readonly object _sync = new object();
        private readonly TimeSpan _interval;
        private Timer _timer;

        protected BaseWorker(string name, TimeSpan interval, bool isRun, ILogger logger)
        {
            Name = name;
            _interval = interval;
            Logger = logger;
            if (isRun)
            {
                _timer = new Timer(OnTimer, null, interval, Timeout.InfiniteTimeSpan);
            }
        }

        public string Name { get; }

        protected ILogger Logger { get; }

        public abstract void Elapsed();

        private void OnTimer(object state)
        {
            try
            {
                Elapsed();
            }
            catch (Exception e)
            {
                Logger?.Error(e, "Worker {WorkerName} failed: {ErrorMessage}", Name, e.Message);
            }

            lock (_sync)
            {
                _timer?.Change(_interval, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }

            GC.SuppressFinalize(this);
        }
    }
}
