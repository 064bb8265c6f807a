using System;

namespace ServerManagerLibrary
{
    /// <summary>The SNMP browser document (DocumentItemTemplateSelector shows it in SnmpBrowserDocView): its tree's selected variable.</summary>
    public class SnmpBrowserDocViewModel : BaseViewModel, ITreeViewViewModel
    {
        /// <summary>Set by the view: gives the tree the focus and selects the variable.</summary>
        public Action<SnmpVariableViewModel> SetFocus { get; set; }

        public TreeNodeViewModel SelectedItem { get; set; }
    }
}
