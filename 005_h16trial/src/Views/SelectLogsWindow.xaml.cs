using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ServerManagerLibrary;

namespace ServerManager.Views
{
    public partial class SelectLogsWindow : WindowBase
    {
        public ObservableCollection<TreeNodeViewModel> RootViewModels { get; private set; } = new ObservableCollection<TreeNodeViewModel>();
        public List<LogRepositoryLogViewModel> SelectedLogs = new List<LogRepositoryLogViewModel>();

        public SelectLogsWindow(DataProvidersViewModel rootVM)
        {
            InitializeComponent();

            // OK reads RootViewModels[0], so this must stay the only root.
            RootViewModels.Add(rootVM);

            LoadWindowState();
            DataContext = this;
        }


        #region OK Cancel Btn handlers
        private void OK(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                foreach (TreeNodeViewModel node in RootViewModels[0].GetCheckedVMs())
                {
                    // Only log nodes are collected; checked repository or provider nodes are
                    // skipped.
                    if (node is LogRepositoryLogViewModel vm)
                    {
                        SelectedLogs.Add(vm);
                    }
                }

                if (SelectedLogs.Count == 0)
                {
                    throw new Exception(ServerManagerLibrary.Resources.SELECT_NO_ITEMS_SELECTED);
                }

                // Reached only when at least one log is checked; otherwise the error is shown and
                // the dialog stays open.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Cancel(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;
        #endregion
    }
}
