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

            this.DataContextChanged += this.HistoryGridContainerView_DataContextChanged;
        }

        /// <summary>
        /// The pane keeps this one view while the explorer's selection gives it one history view model
        /// after another (its HistoryVM), so each is wired and initialized when it arrives.
        /// </summary>
        private void HistoryGridContainerView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (e.NewValue is HistoryViewModel historyViewModel)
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
