/*
 * Code-behind for a user control that puts focus on the name box on its first load and asks the
 * view model to refresh its available users each time a combo box drop-down opens.
 */
using ServerManagerLibrary;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    public partial class GeneralControl : BaseUserControl
    {
        public GeneralControl()
        {
            InitializeComponent();
            this.Loaded += Control_Loaded;
        }
        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // Unhooks itself so the focus only happens on the first Loaded.
            this.Loaded -= Control_Loaded;
            this.txtName.Focus();
        }

        private void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            try
            {
                if (DataContext is GeneralTabViewModel vm)
                {
                    vm.RefreshAvailableUsersAsync().FireAndForget();
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
