/*
 * Supplies the base log filter with event-log action objects: each action model becomes an
 * EventLogMonitorActionImpl that keeps this filter as its parent.
 */
using ServerManagerLibrary;

using XPlatformShared;

namespace ServerManagerService
{
    public class EventLogMonitorFilterImpl : BaseLogMonitorFilterImpl<EventLogMonitorBaseItemModel, CBEventLogEntry, EventLogMonitorActionImpl>
    {

        public EventLogMonitorFilterImpl(BaseMonitor monitor, EventLogMonitorBaseItemModel itemModel, FilterModel filterModel, FilterModel proximityFilteModel) :
            base(monitor, itemModel, filterModel, proximityFilteModel)
        {
        }

        protected override EventLogMonitorActionImpl CreateActionImpl(FilterActionModel faModel)
        {
            // Passing this lets the action read the parent's ItemModel for its log name and
            // history records.
            return new EventLogMonitorActionImpl(Monitor, this, faModel);
        }

    }
}
