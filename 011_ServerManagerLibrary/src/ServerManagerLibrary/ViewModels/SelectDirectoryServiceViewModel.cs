namespace ServerManagerLibrary
{
    /// <summary>Picks the directory service of an object being edited.</summary>
    public class SelectDirectoryServiceViewModel : SelectObjectsViewModel<DirectoryServiceViewModel>
    {
        public SelectDirectoryServiceViewModel() : base(ExplorerObjectTypes.DirectoryServiceGroup, false) { }
    }
}
