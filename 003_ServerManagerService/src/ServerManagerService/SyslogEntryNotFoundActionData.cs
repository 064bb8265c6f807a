/*
 * Syslog form of the entry-not-found action data; the constructor forwards all its arguments to
 * the base, with null in the third place.
 */
using ServerManagerLibrary;
using System;

namespace ServerManagerService
{
    public class SyslogEntryNotFoundActionData : EntryNotFoundActionData
    {
        public SyslogEntryNotFoundActionData(TriggerLevelTypes triggerLevel, MonitorModel container, string logName, FilterModel filterModel, TimeSpan ts, uint expectedCount, int actualCount) : base(triggerLevel, container, null, logName, filterModel, ts, expectedCount, actualCount)
        {
        }
    }
}
