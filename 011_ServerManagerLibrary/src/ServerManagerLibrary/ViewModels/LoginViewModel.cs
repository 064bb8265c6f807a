using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The sign-in view's list of servers and the one selected. A name typed that no server has
    /// starts a new server of that name and host.
    /// </summary>
    public class LoginViewModel : BaseViewModel
    {
        private readonly Action<IpcServerModel> deleteCallback;
        private IpcServerViewModel selectedVM;

        public LoginViewModel(IpcServerModel[] items, Action<IpcServerModel> deleteCallback)
        {
            this.deleteCallback = deleteCallback;
            ItemVMs = new ObservableCollection<IpcServerViewModel>(items.Select(i => new IpcServerViewModel(i)));
            selectedVM = ItemVMs.FirstOrDefault();
        }

        public ObservableCollection<IpcServerViewModel> ItemVMs { get; }

        public IpcServerViewModel SelectedVM
        {
            get => selectedVM;
            set
            {
                selectedVM = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>The name typed in the list: selects that server, or starts a new one.</summary>
        public string Name
        {
            get => SelectedVM?.Model.Name;
            set
            {
                var vm = ItemVMs.FirstOrDefault(i => i.Model.Name == value);
                if (vm == null)
                {
                    var current = SelectedVM?.Model;
                    vm = new IpcServerViewModel(new IpcServerModel { Name = value, Host = value, User = current?.User, Domain = current?.Domain });
                    ItemVMs.Add(vm);
                }
                SelectedVM = vm;
            }
        }

        /// <summary>Removes the server from the list and from the saved list.</summary>
        public void Delete(IpcServerViewModel vm)
        {
            ItemVMs.Remove(vm);
            if (!vm.Model.IsNew)
                deleteCallback(vm.Model);
            if (SelectedVM == vm)
                SelectedVM = ItemVMs.FirstOrDefault();
        }
    }
}
