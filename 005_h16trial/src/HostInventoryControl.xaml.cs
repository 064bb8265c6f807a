using System;
using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for HostInventoryControl.xaml
    /// </summary>
    public partial class HostInventoryControl : UserControl
    {
        public HostInventoryControl()
        {
            InitializeComponent();

            // When the Loaded event has fired, we'll load up our host inventory.
            Loaded += UserControl_Loaded;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unhooked first so the inventory loads once, even if the control is unloaded and
                // loaded again as tabs switch.
                Loaded -= UserControl_Loaded;

                // Only a TabItemViewModel context triggers a load; any other or null DataContext
                // leaves the tab empty without error.
                if (DataContext is TabItemViewModel vm)
                    vm.Load();
            }
            catch (Exception ex) { MainViewModel.Instance.Log(ex); }
        }

    }
}
