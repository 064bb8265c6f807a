namespace ServerManagerLibrary
{
    /// <summary>A variable (OID) in the SNMP browser's tree, and the browser document it belongs to.</summary>
    public abstract class SnmpVariableViewModel : TreeNodeViewModel
    {
        protected SnmpVariableViewModel(TreeNodeViewModel parent, SnmpBrowserDocViewModel documentVM) : base(parent)
        {
            DocumentVM = documentVM;
        }

        public SnmpBrowserDocViewModel DocumentVM { get; }
    }
}
