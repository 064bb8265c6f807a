/*
 * Builds a host's property tabs in a fixed order over the document's one HostModel; the inventory
 * tab is added only when the host is not new.
 */
namespace ServerManagerLibrary
{
    /// <summary>A host's properties: general, Windows sign-in, SFTP, FTP, SNMP and, once stored, its inventory.</summary>
    public class HostPropertiesDocViewModel : PropertiesDocViewModel<HostModel>
    {
        public HostPropertiesDocViewModel(HostViewModel node) : base(node) { }

        protected override void AddTabs()
        {
            // The general, FTP and SNMP tabs take a list of models, so the single host is wrapped
            // in a one-element array.
            var models = new[] { Model };
            TabVMs.Add(new HostGeneralTabViewModel(models));
            TabVMs.Add(new HostWindowsTabViewModel((HostViewModel)Node, Model));
            TabVMs.Add(new HostSftpTabViewModel(Model));
            TabVMs.Add(new HostFtpTabViewModel(models));
            TabVMs.Add(new HostSnmpTabViewModel(models));
            if (!Model.IsNew)
                TabVMs.Add(new HostInventoryTabViewModel(Model));
        }
    }
}
