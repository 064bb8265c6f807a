using System;
using ServerManagerLibrary;
using System.Threading;
using System.Threading.Tasks;

namespace ServerManagerService
{
    public abstract class BaseServer
    {
        private readonly TimeSpan TIMEOUT = TimeSpan.FromMinutes(1);
        protected CancellationTokenSource cts;

        protected BaseServer()
        {
            cts = new CancellationTokenSource();
        }

        public virtual void Start()
        {
            // A cancelled token source cannot be reset, so a Start after SignalStop needs a fresh
            // one.
            if(cts.IsCancellationRequested)
                cts = new CancellationTokenSource();

            Run().FireAndForget();
        }

        public virtual void SignalStop()
        {
            cts.Cancel();
        }

        private async Task Run()
        {
            try
            {
                // HouseKeep runs once right away and then once a minute; a failed pass is logged
                // and the next one runs. Cancelling the delay throws, and the empty catch ends
                // the loop.
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        HouseKeep();
                    }
                    catch (Exception ex)
                    {
                        XPlatformShared.Logger.Instance.Log(ex);
                    }

                    await Task.Delay(TIMEOUT, cts.Token);
                }
            }
            catch (Exception) { }
        }

        protected abstract void HouseKeep();
    }
}
