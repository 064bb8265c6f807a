// Stand-in for Windows' System.Diagnostics.Eventing.Reader.EventLogWatcher, which Mono lacks: once
// enabled it polls the log of its query in Mono's System.Diagnostics.EventLog store and raises
// EventRecordWritten for each entry written since.
using System;
using System.Threading;

namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>Raises EventRecordWritten for the events written to a log while it is enabled.</summary>
    public class EventLogWatcher : IDisposable
    {
        private const int POLL_INTERVAL = 500;
        private readonly EventLogQuery eventQuery;
        private readonly object sync = new object();
        private EventLog log;
        private Timer timer;
        private int seen;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            this.eventQuery = eventQuery;
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        /// <summary>Enabling opens the log (EventLogNotFoundException when it is missing) and starts watching.</summary>
        public bool Enabled
        {
            get { return timer != null; }
            set
            {
                lock (sync)
                {
                    if (value && timer == null)
                    {
                        if (eventQuery.PathType == PathType.FilePath)
                        {
                            throw EventLogReader.FileNotAvailable(eventQuery.Path);
                        }
                        log = (eventQuery.Session ?? new EventLogSession()).OpenLog(eventQuery.Parse(out _));
                        seen = log.Entries.Count;
                        timer = new Timer(_ => Poll(), null, POLL_INTERVAL, POLL_INTERVAL);
                    }
                    else if (!value && timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                        log.Dispose();
                        log = null;
                    }
                }
            }
        }

        private void Poll()
        {
            lock (sync)
            {
                // A handler may disable the watcher: no entry is given after that.
                var current = log;
                if (current == null)
                {
                    return;
                }
                try
                {
                    var entries = current.Entries;
                    // A cleared log starts again from its first entry.
                    if (entries.Count < seen)
                    {
                        seen = 0;
                    }
                    for (; seen < entries.Count && log != null; seen++)
                    {
                        EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(new EventRecord(current.Log, entries[seen]), null));
                    }
                }
                catch (Exception e)
                {
                    EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(null, e));
                }
            }
        }

        public void Dispose()
        {
            Enabled = false;
        }
    }

    /// <summary>The record written, or the error met while watching.</summary>
    public sealed class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord record, Exception exception)
        {
            EventRecord = record;
            EventException = exception;
        }

        public EventRecord EventRecord { get; }
        public Exception EventException { get; }
    }
}
