namespace ServerManagerLibrary
{
    /// <summary>
    /// The properties tab of an auto-configuration (HelpContainerTemplateSelector picks its view):
    /// the directory service path whose computers it assigns, which SelectDirectoryServicePathControl sets.
    /// </summary>
    public class AutoConfigPropertiesTabViewModel : BaseViewModel
    {
        public AutoConfigPropertiesTabViewModel(AutoConfigModel model)
        {
            Model = model;
        }

        public AutoConfigModel Model { get; }

        /// <summary>Takes the directory service and path of the chosen entry.</summary>
        public void Set(DirectoryEntryModel entry)
        {
            Model.DirectoryServiceId = entry.DirectoryServiceId;
            Model.Path = entry.Path;
            NotifyPropertyChanged(nameof(Model));
        }
    }
}
