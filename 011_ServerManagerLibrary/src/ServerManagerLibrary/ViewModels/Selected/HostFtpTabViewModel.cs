using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>How the service reaches the hosts over FTP (the hosts' FtpClientModel).</summary>
    public class HostFtpTabViewModel : ModelFieldsTabViewModel
    {
        public HostFtpTabViewModel(IList<HostModel> models) : base(Resources.FTP, models.Select(m => m.FtpClientModel)) { }
    }
}
