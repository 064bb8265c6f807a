/*
 * Binds the generic log filter base to Syslog entries and Syslog actions; each action it creates
 * gets this filter as its parent, and its item model name is "Syslog".
 */
using ServerManagerLibrary;

namespace ServerManagerService
{
    public class SyslogMonitorFilterImpl : BaseLogMonitorFilterImpl<BaseModel, SyslogEntry, SyslogMonitorActionImpl>
    {
        public SyslogMonitorFilterImpl(BaseMonitor monitor, SyslogMonitorModel logModel, FilterModel filterModel, FilterModel proximityFilteModel) : base(monitor, logModel, filterModel, proximityFilteModel)
        {
        }

        protected override SyslogMonitorActionImpl CreateActionImpl(FilterActionModel faModel)
        {
            return new SyslogMonitorActionImpl(Monitor, this, faModel);
        }

        public override string ItemModelName => "Syslog";
    }
}
