using System.Collections.Generic;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The options document (Tools, Options): the service's email options and SNMP trap server settings, read from the
    /// service when it opens and saved back together, and the console's own options (MiscPropertiesControl).
    /// </summary>
    public class OptionsDocViewModel : DocumentViewModel
    {
        public OptionsDocViewModel() : base(null)
        {
            TabVMs = new List<BaseViewModel> { EmailTabVM, SnmpTrapServerTabVM, MiscTabVM };
            SaveCommand = new AsyncCommand(SaveAsync);
        }

        public EmailPropertiesTabItemViewModel EmailTabVM { get; } = new EmailPropertiesTabItemViewModel();

        public SnmpTrapServerPropertiesTabViewModel SnmpTrapServerTabVM { get; } = new SnmpTrapServerPropertiesTabViewModel();

        public MiscPropertiesTabItemViewModel MiscTabVM { get; } = new MiscPropertiesTabItemViewModel();

        public List<BaseViewModel> TabVMs { get; }

        /// <summary>The document's Save button.</summary>
        public System.Windows.Input.ICommand SaveCommand { get; }

        public async Task LoadAsync()
        {
            await EmailTabVM.LoadAsync();
            await SnmpTrapServerTabVM.LoadAsync();
        }

        /// <summary>Saves the service's options when every tab is valid; nothing is saved otherwise.</summary>
        public async Task SaveAsync()
        {
            if (!EmailTabVM.Validate() || !SnmpTrapServerTabVM.Validate())
                throw new System.Exception(Resources.VALIDATION_ERRORS);
            await EmailTabVM.SaveAsync();
            await SnmpTrapServerTabVM.SaveAsync();
        }

        public override string ToString() => Resources.OPTIONS;
    }
}
