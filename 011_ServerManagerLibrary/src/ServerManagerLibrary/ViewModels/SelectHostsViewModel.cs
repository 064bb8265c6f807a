namespace ServerManagerLibrary
{
    /// <summary>Picks the hosts of an object being edited.</summary>
    public class SelectHostsViewModel : SelectObjectsViewModel<HostViewModel>
    {
        public SelectHostsViewModel() : base(ExplorerObjectTypes.Host, true) { }
    }
}
