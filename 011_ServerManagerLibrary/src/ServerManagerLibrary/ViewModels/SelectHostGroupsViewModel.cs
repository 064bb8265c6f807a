namespace ServerManagerLibrary
{
    /// <summary>Picks the host groups of an object being edited.</summary>
    public class SelectHostGroupsViewModel : SelectObjectsViewModel<HostGroupViewModel>
    {
        public SelectHostGroupsViewModel() : base(ExplorerObjectTypes.HostGroup, true) { }
    }
}
