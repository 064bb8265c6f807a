/*
 * Carries out filter actions for one event log. It takes the log name from its parent filter and
 * writes history records as event log monitor item results. It wraps matched entries in
 * EventLogActionData and builds a time-span-only entry for the base class's not-found case.
 */
using System;
using System.Collections.Generic;

using ServerManagerLibrary;

using XPlatformShared;

namespace ServerManagerService
{
    public class EventLogMonitorActionImpl : BaseActionImpl<CBEventLogEntry>
    {
        private readonly EventLogMonitorFilterImpl parent;

        public EventLogMonitorActionImpl(BaseMonitor monitor, EventLogMonitorFilterImpl parent, FilterActionModel faaCfg) : base(monitor, faaCfg)
        {
            this.parent = parent;
        }

        protected override string LogName
        {
            get
            {
                // Read from the parent filter on each access, so it follows whatever item model
                // the parent holds.
                return parent.ItemModel.Name;
            }
        }

        public override void LogToHistory(Level level, string message, Dictionary<string, object> kvps)
        {
            // Key-value pairs are appended to the message after a space, only when there is at
            // least one.
            if (kvps != null && kvps.Count > 0)
            {
                message = message + " " + kvps.ToLine();
            }

            BaseResultModel resultModel = ResultFactory.Create(ResultTypes.Log_EventLogMonitorItem, parent.ItemModel.Name);
            resultModel.Message = message;
            resultModel.State = MonitorStatesHelper.MapToState(level);
            // End time is set to start time, so the record has zero duration.
            resultModel.EndTime = resultModel.StartTime;
            monitor.LogToHistory(new SResultModel(resultModel), false);
        }

        public override MonitorActionData CreateActionData(ExecutableState state, List<CBEventLogEntry> entries)
        {
            return new EventLogActionData(state, parent, faModel, entries);
        }

        protected override CBEventLogEntry CreateEntryNotFound(TimeSpan timeSpan)
        {
            // The entry holds only the time span passed in by the base class.
            return new CBEventLogEntry(timeSpan);
        }
    }
}
