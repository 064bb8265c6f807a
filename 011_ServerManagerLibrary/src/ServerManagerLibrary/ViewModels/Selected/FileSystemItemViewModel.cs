/*
 * Loads one folder's contents from a host only when asked. Nothing is read until IsSelected
 * becomes true. LoadAsync then rebuilds Children, which holds sub-folders as new nodes of this
 * class, and ItemVMs, which holds every entry. After that the node counts as loaded, so later
 * selections read nothing. Each sub-folder node starts unloaded and takes the same path when
 * selected.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A folder of a host in the file explorer (FileExplorerControl, DirectoriesDataGridContainer): its sub-folders for
    /// the tree and its entries for the list, read through the service's file system object once it is expanded or
    /// selected.
    /// </summary>
    public class FileSystemItemViewModel : BaseViewModel, IFileSystemListItemViewModels
    {
        /// <summary>
        /// Set only at the end of LoadAsync, so a read that throws leaves it false and the next
        /// selection tries again.
        /// </summary>
        private bool loaded;
        private FileSystemListItemViewModel selectedItem;

        public FileSystemItemViewModel(BaseViewModel parent, HostModel hostModel, FileSystemItemModel model)
        {
            Parent = parent;
            HostModel = hostModel;
            Model = model;
        }

        public BaseViewModel Parent { get; }

        public HostModel HostModel { get; }

        public FileSystemItemModel Model { get; }

        public string Name => Model.Name;

        public ObservableCollection<FileSystemItemViewModel> Children { get; } = new ObservableCollection<FileSystemItemViewModel>();

        public ObservableCollection<FileSystemListItemViewModel> ItemVMs { get; } = new ObservableCollection<FileSystemListItemViewModel>();

        /// <summary>The entry picked in the list.</summary>
        public FileSystemListItemViewModel SelectedItem
        {
            get => selectedItem;
            set
            {
                selectedItem = value;
                NotifyPropertyChanged();
            }
        }

        public override bool IsSelected
        {
            get => base.IsSelected;
            set
            {
                base.IsSelected = value;
                // The load starts without being awaited, and a second selection before it finishes
                // starts another load.
                if (value && !loaded)
                    LoadAsync().FireAndForget();
            }
        }

        /// <summary>Reads the folder's entries from the host.</summary>
        public async Task LoadAsync()
        {
            // A null reply counts as an empty folder, a missing host is sent as id 0 and a missing
            // path as an empty string.
            var models = (FileSystemItemModel[])await MainViewModel.Instance.InvokeAsync(SelectFileViewModel.FILE_SYSTEM_OBJECT_ID, "ReadEx", HostModel?.Id ?? 0u, Model.FullName ?? "", true) ?? new FileSystemItemModel[0];
            Children.Clear();
            ItemVMs.Clear();
            // Descending on IsDirectory puts folders before files, and each group is then sorted
            // by name.
            foreach (var model in models.OrderByDescending(m => m.IsDirectory).ThenBy(m => m.Name))
            {
                FileSystemItemViewModel folder = null;
                if (model.IsDirectory)
                {
                    folder = new FileSystemItemViewModel(this, HostModel, model);
                    Children.Add(folder);
                }
                // Every entry gets a list item, but only folders carry their tree node; files get
                // null.
                ItemVMs.Add(new FileSystemListItemViewModel(model, folder));
            }
            loaded = true;
        }

        public void OnSelectedListItemChanged()
        {
            SelectedItem = ItemVMs.FirstOrDefault(i => i.IsSelected);
        }

        public override string ToString() => Name;
    }
}
