using System;
using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for HistoryGridContainerView.xaml
    /// </summary>
    public partial class HistoryGridContainerView : UserControl
    {
        public HistoryGridContainerView()
        {
            InitializeComponent();

            // The copy command's enabled state depends on the grid selection, so every selection
            // change asks the view model to re-evaluate EnableCopy.
            containerView.dataGrid.SelectionChanged += DataGrid_SelectionChanged;
            this.findToolbarCtrl.DataGrid = containerView.dataGrid;

            this.Loaded += this.HistoryGridContainerView_Loaded;
        }

        private void HistoryGridContainerView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unsubscribe first so re-entering the visual tree (for example a docking move)
                // does not wire OnComplete or rerun initialization a second time.
                Loaded -= HistoryGridContainerView_Loaded;

                if (DataContext is HistoryViewModel historyViewModel)
                {
                    // OnComplete must be assigned before InitializationComplete, since
                    // initialization may signal completion straight away.
                    historyViewModel.OnComplete = containerView.OnComplete;
                    historyViewModel.InitializationComplete();
                }
            }
            catch (Exception exc)
            {
                Commands.DisplayException(exc);
            }
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (DataContext is HistoryViewModel historyViewModel)
                {
                    historyViewModel.NotifyPropertyChanged("EnableCopy");
                }
            }
            catch (Exception exc)
            {
                Commands.DisplayException(exc);
            }
        }

        private void Copy(object sender, RoutedEventArgs e)
        {
            containerView.dataGrid.Copy();
        }
    }
}
