/*
 * Lets the user pick servers from a browsed network tree and add them under a group. Once the
 * window has loaded, the network is browsed into rootVM, and its top-level children are copied
 * into RootViewModels, which the tree binds to through DataContext. OK collects the checked server
 * nodes and passes them with the parent group's Id to AddNetworkResourceModels. Both async steps
 * run through FireAndForget from the event handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using ServerManagerLibrary;

namespace ServerManager.Views
{
    public partial class BrowseNetworkWindow : WindowBase
    {
        public ObservableCollection<TreeNodeViewModel> RootViewModels { get; private set; } = new ObservableCollection<TreeNodeViewModel>();
        public List<NetworkResourceViewModel> SelectedHosts                                = new List<NetworkResourceViewModel>();

        private readonly NetworkResourceViewModel rootVM   = new NetworkResourceViewModel();
        private          GroupViewModel           parentVM = null;

        public BrowseNetworkWindow(object sender = null)
        {
            InitializeComponent();

            LoadWindowState();
            DataContext = this;

            // A sender that is not a GroupViewModel leaves this null, and OK then passes Id 0.
            parentVM = sender as GroupViewModel;

            // Browsing waits for Loaded, so it starts only after the window is shown.
            Loaded += Window_Loaded;
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e) => OnWindowLoaded().FireAndForget();

        private async System.Threading.Tasks.Task OnWindowLoaded()
        {
            try
            {
                await MainViewModel.Instance.BrowseNetwork(rootVM);

                foreach (var node in rootVM.Children)
                {
                    RootViewModels.Add(node);
                }
            }
            catch (Exception)
            {
                // If browsing fails, the window closes instead of staying open with an empty tree,
                // and the exception is rethrown.
                Close();
                throw;
            }
        }

        private void Tvw_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void OK(object sender, System.Windows.RoutedEventArgs e) => OK().FireAndForget();
        private async System.Threading.Tasks.Task OK()
        {
            try
            {
                // Cleared first, so pressing OK again after a failed attempt does not add hosts
                // twice.
                SelectedHosts.Clear();
                foreach (NetworkResourceViewModel vm in rootVM.GetCheckedVMs<NetworkResourceViewModel>())
                {
                    // Checked nodes that are not servers are skipped.
                    if (vm.IsServer)
                    {
                        SelectedHosts.Add(vm);
                    }
                }

                if (SelectedHosts.Count == 0)
                {
                    // The catch below shows this message, and the dialog stays open for another
                    // selection.
                    throw new Exception(ServerManagerLibrary.Resources.SELECT_NO_ITEMS_SELECTED);
                }

                await MainViewModel.Instance.AddNetworkResourceModels(parentVM?.Id ?? 0, SelectedHosts);

                // Set only after the add has finished, so the dialog closes only on success.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Cancel(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
