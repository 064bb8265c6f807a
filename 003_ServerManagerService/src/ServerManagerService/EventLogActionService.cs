/*
 * Writes one entry to a Windows event log for an action. ExecuteAsync resolves the target machine,
 * replaces the tags in the message, registers the source on that machine when it is missing, and
 * writes the entry at the level ToEntryType maps. The work is synchronous, and the returned task
 * is already complete.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Writes an entry to an event log of the host (this machine when none is named), registering
    /// the source first when it is new. Under Mono the log is Mono's (MONO_EVENTLOG_TYPE).
    /// </summary>
    public class EventLogActionService : BaseActionService
    {
        public EventLogActionService(Sender sender, ISenderLogger logger, BaseExecutable executable) : base(sender, logger, executable) { }

        /// <summary>
        /// Error, Critical and Exception become Error entries, Warning becomes a Warning entry, and
        /// any other level becomes Information.
        /// </summary>
        private static EventLogEntryType ToEntryType(Level level)
        {
            switch (level)
            {
                case Level.Error:
                case Level.Critical:
                case Level.Exception:
                    return EventLogEntryType.Error;
                case Level.Warning:
                    return EventLogEntryType.Warning;
                default:
                    return EventLogEntryType.Information;
            }
        }

        protected override Task ExecuteAsync(ActionModel model, BaseModel typeModel, ActionData data)
        {
            var eventLogModel = TypeModel<EventLogActionModel>(model);
            // "." is the local machine in the EventLog API; it is used for an empty host or one
            // that resolves to this machine.
            var machine = string.IsNullOrEmpty(eventLogModel.Host) || NetworkUtil.IsHostNameOrIpLocal(eventLogModel.Host) ? "." : eventLogModel.Host;
            var message = data.ReplaceTags(eventLogModel.Message);
            // Registering a new source needs administrative rights on the target machine.
            if (!EventLog.SourceExists(eventLogModel.Source, machine))
                EventLog.CreateEventSource(new EventSourceCreationData(eventLogModel.Source, eventLogModel.Log) { MachineName = machine });
            // EventId is passed as it is, and WriteEntry rejects ids outside 0 to 65535.
            using (var eventLog = new EventLog(eventLogModel.Log, machine, eventLogModel.Source))
                eventLog.WriteEntry(message, ToEntryType(eventLogModel.Level), eventLogModel.EventId);
            return Task.CompletedTask;
        }
    }
}
