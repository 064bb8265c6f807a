using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>How the service reaches the hosts over SNMP (the hosts' SnmpClientModel).</summary>
    public class HostSnmpTabViewModel : ModelFieldsTabViewModel
    {
        public HostSnmpTabViewModel(IList<HostModel> models) : base(Resources.SNMP, models.Select(m => m.SnmpClientModel)) { }
    }
}
