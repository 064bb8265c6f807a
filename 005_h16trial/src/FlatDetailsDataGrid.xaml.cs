using System.Windows;
using System.Windows.Controls;
using XPlatformShared.Data;
using ServerManagerLibrary;
using System.ComponentModel;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for FlatDetailsDataGrid.xaml
    /// </summary>
    public partial class FlatDetailsDataGrid : BaseDataGrid
    {               
        public FlatDetailsDataGrid()
        {
            InitializeComponent();
          
            LoadingRow += DataGrid_LoadingRow;
            UnloadingRow += DataGrid_UnloadingRow;
        }

        /// <summary>
        /// Rows are recycled, so each row subscribes when loaded and unsubscribes when unloaded;
        /// this keeps one handler per visible item.
        /// </summary>
        private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (e.Row.Item is IDataGridRowDetails vm)
            {
                vm.DisplayRowDetailsChanged += Vm_PropertyChanged;
                // Applies the item's current state at once, since no change event has fired yet
                // for a newly loaded row.
                Vm_PropertyChanged(vm, null);
            }
        }

        private void DataGrid_UnloadingRow(object sender, DataGridRowEventArgs e)
        {
            if (e.Row.Item is IDataGridRowDetails vm) vm.DisplayRowDetailsChanged -= Vm_PropertyChanged;
        }

        /// <summary>
        /// The event args are not read, so passing null from LoadingRow is fine.
        /// </summary>
        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is IDataGridRowDetails vm)
                SetDetailsVisibilityForItem(sender, vm.DisplayRowDetails ? Visibility.Visible : Visibility.Collapsed);            
        }
    }
}
