/*
 * Builds one properties document for several hosts: each host's model goes through
 * Clone<HostModel>() to the base document under the hosts object, and the resulting models feed
 * five tabs, each covering one group of settings the hosts share.
 */
using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>Several hosts edited together (Edit Hosts): the settings they share, each stored through the hosts object.</summary>
    public class BatchHostPropertiesDocViewModel : PropertiesDocViewModel
    {
        public BatchHostPropertiesDocViewModel(IEnumerable<HostViewModel> hosts) : base(null, HostsViewModel.OBJECT_ID, hosts.Select(h => h.Model.Clone<HostModel>()))
        {
            // ToList runs the query once, so every tab below works on the same list of HostModel.
            var models = Models.Cast<HostModel>().ToList();
            TabVMs.Add(new HostGeneralTabViewModel(models));
            TabVMs.Add(new ModelFieldsTabViewModel(Resources.WINDOWS, models, nameof(HostModel.LogonAs), nameof(HostModel.UserName), nameof(HostModel.Pswd), nameof(HostModel.Domain)));
            // The SFTP tab edits each host's SftpClientModel, not the host model itself.
            TabVMs.Add(new ModelFieldsTabViewModel(Resources.SFTP, models.Select(m => m.SftpClientModel)));
            TabVMs.Add(new HostFtpTabViewModel(models));
            TabVMs.Add(new HostSnmpTabViewModel(models));
        }

        /// <summary>
        /// The title joins the hosts' names, e.g. "web1, db2".
        /// </summary>
        public override string ToString() => string.Join(", ", Models.Select(m => m.Name));
    }
}
