/*
 * Watches one log on one host and raises OnEventLogEntryReceived for each new entry, giving it a
 * running Id and the session object passed to the constructor. Connect chooses between two
 * sources: an EventLogWatcher whose callback fires for each written record, or a WMI
 * creation-event query that a background task waits on in a loop. Dispose cancels the token that
 * ends that loop and disposes whichever watcher exists. When the loop exits it also drops all
 * subscribers and clears IsConnected.
 */
extern alias eventing;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using eventing::System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerService
{
    public class CBEventLogWatcher : IDisposable
    {
        private readonly ISenderLogger logger;

        public delegate void EventLogEntryReceived(object session, HostModel hostModel, string log ,CBEventLogEntry entry);
        public event EventLogEntryReceived OnEventLogEntryReceived;

        private bool IsMsApplicationLog = false;

        public bool IsConnected { get; private set; }
        public HostModel HostModel { get; private set; }
        public string LogName { get; private set; }

        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly object session;
        private ManagementEventWatcher wmiWatcher;
        private EventLogWatcher eventLogWatcher;
        /// <summary>
        /// Counter shared by both sources. It starts at 1 and goes up by one for each delivered
        /// entry.
        /// </summary>
        private int currentId = 1;

        public CBEventLogWatcher(object session, HostModel hostModel, string logName, ISenderLogger logger)
        {
            this.session = session;
            HostModel = hostModel;
            LogName = logName;
            this.logger = logger;
        }

        public void Connect()
        {
            Connect(HostsObject.Instance.IsMSApplicationLog(HostModel, LogName));
        }

        public void Connect(bool isMsApplicatoinLog)
        {
            IsMsApplicationLog = isMsApplicatoinLog;
            if (IsMsApplicationLog)
            {
                var session = RemoteEventLogManager.GetEventLogSession(HostModel);
                // Selects every record (*) from the log. The log name is XML-escaped so it can sit
                // inside the Path attribute.
                string query = String.Format(@"<QueryList><Query Id=""0"" ><Select Path=""{0}"">*</Select></Query></QueryList>", SecurityElement.Escape(LogName));
                var eq = new EventLogQuery(LogName, PathType.LogName, query);
                eq.Session = session;
                eventLogWatcher = new EventLogWatcher(eq);
                eventLogWatcher.EventRecordWritten += new EventHandler<EventRecordWrittenEventArgs>(SessionWatcher_EventRecordWritten);
                // Set before the watcher is enabled, so the flag is already true when the first
                // record arrives.
                IsConnected = true;
                eventLogWatcher.Enabled = true;
            }
            else
            {
                var scope = WmiHelper.GetManagementScope(HostModel);
                scope.Connect();
                // Escapes backslashes and single quotes for the WQL string literal, so a name like
                // a'b becomes a\'b. A null LogName stays null and formats as an empty string.
                string escapedLogName = LogName?.Replace("\\", "\\\\").Replace("'", "\\'");
                // "within 1" makes WMI poll once a second for newly created Win32_NTLogEvent
                // instances in this log.
                string query = String.Format(@"Select * from __InstanceCreationEvent within 1 Where TargetInstance ISA 'Win32_NTLogEvent' and TargetInstance.LogFile = '{0}'", escapedLogName);
                wmiWatcher = new ManagementEventWatcher(scope, new EventQuery(query));
                // With this timeout, WaitForNextEvent returns at least every 10 seconds, so the
                // loop can notice cancellation.
                wmiWatcher.Options.Timeout = TimeSpan.FromSeconds(10);
                IsConnected = true;
                // Runs the blocking wait loop off the caller's thread, so Connect returns right
                // away.
                Task.Run(() => WmiThread());
            }
        }

        public void Dispose()
        {
            try
            {
                cts.Cancel();
                eventLogWatcher?.Dispose();
                eventLogWatcher = null;
                wmiWatcher?.Dispose();
                wmiWatcher = null;
            }
            catch (Exception)
            {
                // Do nothing. We are stopping so who cares
            }
        }

        /// <summary>
        /// Exceptions from building the entry, or thrown by a subscriber, are logged here and not
        /// passed back to the watcher.
        /// </summary>
        private void SessionWatcher_EventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            try
            {
                CBEventLogEntryEx cb = new CBEventLogEntryEx(e.EventRecord, null, null);
                cb.Id = currentId++;
                var entry = cb;
                OnEventLogEntryReceived?.Invoke(session, HostModel, LogName, entry);
            }
            catch (Exception ex)
            {
                Log(Level.Error, ex.Message);
            }
        }

        private void WmiThread()
        {
            try
            {
                // Runs until Dispose cancels. Any exception that WaitForNextWmiEvent does not
                // absorb ends the loop through the catch below.
                while (!cts.IsCancellationRequested)
                {
                    var entry = WaitForNextWmiEvent();
                    if (entry != null)
                    {
                        entry.Id = currentId++;
                        OnEventLogEntryReceived?.Invoke(session, HostModel, LogName, entry);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(Level.Error, ex.Message);
            }
            finally
            {
                wmiWatcher?.Dispose();
                // With the event cleared, a later Connect on this instance delivers nothing until
                // handlers are added again.
                OnEventLogEntryReceived = null;
                IsConnected = false;
            }
        }

        private CBEventLogEntry WaitForNextWmiEvent()
        {
            try
            {
                using (var eventFromWmi = wmiWatcher?.WaitForNextEvent())
                {
                    return eventFromWmi != null ? new CBEventLogEntryEx(eventFromWmi) : null;
                }
            }
            catch (ManagementException ex)
            {
                // Returning null makes WmiThread skip delivery and check cancellation again,
                // instead of ending the loop.
                if ((int)ex.ErrorCode == 0x00040004)
                {
                    // Out of range error is a timeout
                    return null;
                }
                throw;
            }
            catch (AccessViolationException)
            {
                // An access violation is swallowed only after Dispose has asked for cancellation.
                // Otherwise it propagates and stops the loop.
                if (cts.IsCancellationRequested)
                {
                    // Whack-a-mole bug in WaitForNextEvent
                    return null;
                }
                throw;
            }
        }

        private void Log(Level level, string message)
        {
            logger.Log(level, "CBEventLogWatcher - " + message);
        }
    }
}
