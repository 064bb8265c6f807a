using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>How the service reaches a host over SFTP (SftpClientControl edits its SftpClientModel).</summary>
    public class HostSftpTabViewModel : ModelFieldsTabViewModel
    {
        public HostSftpTabViewModel(HostModel model) : base(Resources.SFTP, new[] { model.SftpClientModel })
        {
            Model = model.SftpClientModel;
        }

        public SftpClientModel Model { get; }
    }
}
