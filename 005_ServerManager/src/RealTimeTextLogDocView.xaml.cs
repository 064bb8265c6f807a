/*
 * Hosts a real-time text log grid. On its first load it marks the grid container as real-time,
 * sets the view model's page size from user settings and completes the view model's
 * initialization. After that it keeps the grid's real-time flag in step with the view model's
 * paused state.
 */
using ServerManagerLibrary;
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace ServerManager
{
	/// <summary>
	/// Interaction logic for RealTimeTextLogDocView.xaml
	/// </summary>
    public partial class RealTimeTextLogDocView : BaseDataGridDocumentView
    {
        protected override GroupByDataGrid DataGrid => dataGridContainer.DataGrid;
        private RealTimeTextLogDocViewModel VM => DataContext as RealTimeTextLogDocViewModel;

        public RealTimeTextLogDocView()
        {
			this.InitializeComponent();

            // Done after InitializeComponent, which creates the named parts, so that the find
            // toolbar searches this view's grid.
            findToolbarCtrl.DataGrid = this.DataGrid;
        }

        protected override void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached first, so a later Loaded neither repeats the setup nor adds a second
            // PropertyChanged handler.
            Loaded -= Control_Loaded;
            try
            {
                dataGridContainer.IsRealTime = true;

                if (VM != null)
                {
                    VM.PageSize = Properties.Settings.Default.LogViewerEntriesPerPage;
                    // Raised by hand so that bindings on XPerPage pick up the new page size.
                    VM.NotifyPropertyChanged(nameof(VM.XPerPage));

                    VM.InitializationComplete();

                    VM.PropertyChanged += VM_PropertyChanged;
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void VM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (VM != null)
            {
                if (e.PropertyName == nameof(VM.IsPaused))
                {
                    // Pausing turns real-time off, and resuming turns it back on.
                    dataGridContainer.IsRealTime = !VM.IsPaused;
                }
            }
        }
    }
}
