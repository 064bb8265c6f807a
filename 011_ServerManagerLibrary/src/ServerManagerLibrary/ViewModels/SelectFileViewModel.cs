using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Picks a file on a host through the service's file system object: the entries of the current
    /// folder, the one selected, and, once chosen, its path. Without a host the files are this
    /// computer's (the host the service runs on is asked with id 0).
    /// </summary>
    public class SelectFileViewModel : BaseViewModel, ISelectFileViewModel
    {
        public const string FILE_SYSTEM_OBJECT_ID = "FCF630019EFB4B1185504DDB776C3260";

        private string currentPath;

        public SelectFileViewModel(HostModel hostModel)
        {
            HostModel = hostModel;
        }

        public HostModel HostModel { get; }

        public string CurrentPath
        {
            get => currentPath;
            set
            {
                currentPath = value;
                NotifyPropertyChanged();
                LoadAsync().FireAndForget();
            }
        }

        public ObservableCollection<FileSystemItemModel> Items { get; } = new ObservableCollection<FileSystemItemModel>();

        public FileSystemItemModel SelectedItem { get; set; }

        /// <summary>The chosen file's path.</summary>
        public string Path { get; private set; }

        public override void InitializationComplete()
        {
            base.InitializationComplete();
            LoadAsync().FireAndForget();
        }

        private async Task LoadAsync()
        {
            var models = (FileSystemItemModel[])await MainViewModel.Instance.InvokeAsync(FILE_SYSTEM_OBJECT_ID, "ReadEx", HostModel?.Id ?? 0u, CurrentPath ?? "", true) ?? new FileSystemItemModel[0];
            Items.Clear();
            foreach (var model in models)
                Items.Add(model);
        }

        public virtual void UpdateFileName()
        {
            if (SelectedItem == null || SelectedItem.IsDirectory)
                throw new FileNotFoundException(Resources.SELECT_NO_ITEM_SELECTED);
            Path = SelectedItem.FullName;
        }

        public void OnDirectoryCreated(FileSystemItemModel model)
        {
            Items.Add(model);
            SelectedItem = model;
            NotifyPropertyChanged(nameof(SelectedItem));
        }
    }
}
