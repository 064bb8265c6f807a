using System;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for DashboardHostInventoryTabView.xaml
    /// </summary>
    public partial class DashboardHostInventoryTabView : UserControl
    {
        /// <summary>
        /// Kept from Loaded so Unloaded disposes the same instance even if DataContext has changed.
        /// </summary>
        HostInventoryReportContentViewModel vm;

        public DashboardHostInventoryTabView()
        {
            InitializeComponent();

            Loaded += UserControl_Loaded;
            Unloaded += UserControl_Unloaded;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                vm = this.DataContext as HostInventoryReportContentViewModel;
                vm?.InitializationComplete();
            }
            catch (Exception)
            {
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unloaded can fire on a tab switch; the view model is disposed even though a
                // later Loaded may use it again.
                vm?.Dispose();
            }
            catch (Exception)
            {
            }
        }
        
        private void btnEdit_MouseEnter(object sender, MouseEventArgs e)
        {
            // While the pointer is on the button the popup stays open, so the click that opened it
            // does not close it again at once.
            popup.StaysOpen = true;
        }

        private void btnEdit_MouseLeave(object sender, MouseEventArgs e)
        {
            popup.StaysOpen = false;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            popup.IsOpen = false;

            // Only refreshes when options changed. The flag is cleared before the refresh so a
            // second close does not start another refresh.
            if (vm != null && vm.OptionsVM != null && vm.OptionsVM.IsDirty)
            {
                vm.OptionsVM.IsDirty = false;
                vm.NotifyPropertiesChanged();
                vm?.RefreshAsync().FireAndForget();
            }
        }
    }
}
