using ServerManagerLibrary;
using System.Collections.Generic;

namespace ServerManagerService
{
    /// <summary>
    /// Action data for an event log filter match; carries the matched entries.
    /// </summary>
    public class EventLogActionData : BaseLogActionData<CBEventLogEntry>
    {
        public EventLogActionData(ExecutableState state, EventLogMonitorFilterImpl filterImpl, FilterActionModel filterActionModel, List<CBEventLogEntry> entries)
            : base(state, filterImpl, filterActionModel, filterImpl.Monitor.Model, entries)
        {
            shortMessage = Resources.MONITOR_TRIGGERED;
        }
    }
}
