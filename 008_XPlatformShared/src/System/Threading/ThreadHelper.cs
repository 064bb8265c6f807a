using System.Threading.Tasks;

namespace System.Threading
{
    public static class ThreadHelper
    {
        /// <summary>
        /// Waits until the next whole interval counted from startTime (startTime + n * interval, the
        /// first one after now) and returns that time, so a loop keeps its beat however long each
        /// pass takes. E.g. start 10:00:00, interval 60000, now 10:02:30: waits until 10:03:00.
        /// </summary>
        public static Task<DateTime> SleepAsync(DateTime startTime, int intervalMilliseconds, CancellationToken token)
        {
            return SleepAsync(startTime, TimeSpan.FromMilliseconds(intervalMilliseconds), token);
        }

        /// <summary>The same, with the interval in ticks.</summary>
        public static Task<DateTime> SleepAsync(DateTime startTime, long intervalTicks, CancellationToken token)
        {
            return SleepAsync(startTime, TimeSpan.FromTicks(intervalTicks), token);
        }

        private static async Task<DateTime> SleepAsync(DateTime startTime, TimeSpan interval, CancellationToken token)
        {
            var now = DateTime.Now;
            var next = startTime + interval;
            if (next <= now)
            {
                next = startTime + TimeSpan.FromTicks(((now - startTime).Ticks / interval.Ticks + 1) * interval.Ticks);
            }
            await Task.Delay(next - now, token);
            return next;
        }
    }
}
