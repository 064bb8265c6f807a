namespace ServerManagerLibrary
{
    /// <summary>An entry of a folder's list in the file explorer: a file, or a folder with its tree node (ItemVM).</summary>
    public class FileSystemListItemViewModel : BaseViewModel
    {
        public FileSystemListItemViewModel(FileSystemItemModel model, FileSystemItemViewModel itemVM)
        {
            Model = model;
            ItemVM = itemVM;
        }

        public FileSystemItemModel Model { get; }

        /// <summary>The folder's node in the tree; null for a file.</summary>
        public FileSystemItemViewModel ItemVM { get; }

        public string Name => Model.Name;

        public override string ToString() => Name;
    }
}
