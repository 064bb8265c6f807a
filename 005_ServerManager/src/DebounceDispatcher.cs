using System;
using System.Windows.Threading;

namespace ServerManager
{
    /// <summary>
    /// Runs an action on the dispatcher at most once per interval: calls that come while one is waiting are dropped,
    /// and the waiting call runs with the parameter it was given (ServerOutputView's auto-scroll).
    /// </summary>
    public class DebounceDispatcher
    {
        private DispatcherTimer timer;
        private DateTime timerStarted = DateTime.MinValue;

        public void Throttle(int interval, Action<object> action, object param = null, DispatcherPriority priority = DispatcherPriority.ApplicationIdle, Dispatcher dispatcher = null)
        {
            timer?.Stop();
            timer = null;
            var now = DateTime.Now;
            // The next run comes interval milliseconds after the previous one started, not after this call.
            if (now.Subtract(timerStarted).TotalMilliseconds < interval)
                interval -= (int)now.Subtract(timerStarted).TotalMilliseconds;
            else
                timerStarted = now;
            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(Math.Max(interval, 0)), priority, (s, e) =>
            {
                if (timer == null)
                    return;
                timer.Stop();
                timer = null;
                action.Invoke(param);
            }, dispatcher ?? Dispatcher.CurrentDispatcher);
            timer.Start();
        }
    }
}
