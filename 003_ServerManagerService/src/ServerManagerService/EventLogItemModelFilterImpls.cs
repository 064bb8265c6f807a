/*
 * Ties event log entries to the generic per-log filter set by telling the base class to build an
 * EventLogMonitorFilterImpl for each filter and proximity filter pair of one log item.
 */
using ServerManagerLibrary;

using XPlatformShared;

namespace ServerManagerService
{
    public class EventLogItemModelFilterImpls : BaseLogItemModelFilterImpls<EventLogMonitorBaseItemModel, CBEventLogEntry>
    {

        public EventLogItemModelFilterImpls(BaseMonitor monitor, EventLogMonitorBaseItemModel itemModel) :
            base(monitor, itemModel)
        {
        }

        /// <summary>
        /// Called by the base class for each filter; both filter models are passed on unchanged.
        /// </summary>
        protected override ILogMonitorFilterImpl<CBEventLogEntry> CreateFilterImpl(BaseMonitor monitor, EventLogMonitorBaseItemModel itemModel, FilterModel filterModel, FilterModel proximityFilterModel)
        {
            return new EventLogMonitorFilterImpl(monitor, itemModel, filterModel, proximityFilterModel);
        }
    }
}
