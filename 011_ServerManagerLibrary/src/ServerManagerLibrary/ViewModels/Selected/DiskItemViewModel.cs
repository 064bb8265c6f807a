namespace ServerManagerLibrary
{
    /// <summary>A disk under a host in the file explorer's tree (FileExplorerTemplateSelector shows the disks view for a host that has one); it has no members of its own yet.</summary>
    public abstract class DiskItemViewModel : TreeNodeViewModel
    {
        protected DiskItemViewModel(TreeNodeViewModel parent) : base(parent)
        {
        }
    }
}
