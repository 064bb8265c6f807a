using System.Threading;

namespace XPlatformShared
{
    /// <summary>
    /// A background thread that runs Run once; SignalClose asks it to stop, and Run checks
    /// IsClosing (or its own cancellation) to end.
    /// </summary>
    public abstract class WorkerThread
    {
        private Thread thread;

        protected volatile bool signalClose;

        public bool IsClosing => signalClose;

        protected abstract void Run();

        public void Start()
        {
            signalClose = false;
            thread = new Thread(Run) { IsBackground = true, Name = GetType().Name };
            thread.Start();
        }

        public void SignalClose()
        {
            signalClose = true;
        }
    }
}
