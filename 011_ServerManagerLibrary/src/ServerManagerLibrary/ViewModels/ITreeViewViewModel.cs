namespace ServerManagerLibrary
{
    /// <summary>A document that shows a tree (registry explorer, SNMP browser): its selected node is what Copy copies.</summary>
    public interface ITreeViewViewModel
    {
        TreeNodeViewModel SelectedItem { get; }
    }
}
