/*
 * Carries out the actions of one Syslog filter. It writes action messages to the monitor's history
 * and builds the action data for matched entries. It also makes the placeholder entry used when
 * expected entries are missing.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using XPlatformShared;

namespace ServerManagerService
{
    public class SyslogMonitorActionImpl : BaseActionImpl<SyslogEntry>
    {
        readonly SyslogMonitorFilterImpl parent;
        public SyslogMonitorActionImpl(BaseMonitor monitor, SyslogMonitorFilterImpl parent, FilterActionModel faaCfg) : base(monitor, faaCfg)
        {
            this.parent = parent;
        }

        protected override string LogName => "Syslog";

        /// <summary>
        /// Key-value pairs are appended to the message on one line. The history record gets the
        /// same start and end time, so it has no duration.
        /// </summary>
        public override void LogToHistory(Level level, string message, Dictionary<string, object> kvps)
        {
            if (kvps != null && kvps.Count > 0)
            {
                message = message + " " + kvps.ToLine();
            }

            var srm = new SResultModel(ResultTypes.SyslogMonitor)
            {
                Message = message,
                State = MonitorStatesHelper.MapToState(level)
            };
            srm.EndTime = srm.StartTime;
            monitor.LogToHistory(srm, false);
        }

        /// <summary>
        /// Passes the owning filter impl so the action data can read its column layout and its
        /// monitor's model.
        /// </summary>
        public override MonitorActionData CreateActionData(ExecutableState state, List<SyslogEntry> entries)
        {
            return new SyslogActionData(state, parent, faModel, entries);
        }

        protected override SyslogEntry CreateEntryNotFound(TimeSpan timeSpan)
        {
            return new SyslogEntry(timeSpan);
        }
    }
}
