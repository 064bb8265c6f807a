namespace ServerManagerLibrary
{
    /// <summary>A directory service's properties: one list of its settings.</summary>
    public class DirectoryServicePropertiesDocViewModel : PropertiesDocViewModel<DirectoryServiceModel>
    {
        public DirectoryServicePropertiesDocViewModel(DirectoryServiceViewModel node) : base(node) { }
    }
}
