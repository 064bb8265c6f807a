using System;
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    public partial class HostLogSummaryTabView : System.Windows.Controls.UserControl
    {
        public HostLogSummaryTabView()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
            Unloaded += UserControl_Unloaded;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= UserControl_Loaded;

            try
            {
                var model = DataContext as ServerManagerLibrary.HostLogSummaryTabViewModel;
                if (model != null)
                {
                    // Restores the last saved date range before initialization so the first load
                    // already uses it.
                    model.DateRangeId = ServerManager.Properties.Settings.Default.DashboardDateRangeId;
                    model.InitializationComplete();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// No unsubscribe here, so the range is saved on every unload, including when the tab is
        /// hidden and shown again.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var model = DataContext as ServerManagerLibrary.HostLogSummaryTabViewModel;
                if (model != null)
                {
                    ServerManager.Properties.Settings.Default.DashboardDateRangeId = model.DateRangeId;
                    // Saves at once so the range is kept even if the application later exits
                    // abnormally.
                    ServerManager.Properties.Settings.Default.Save();
                }
            }
            catch (Exception) { }
        }
    }
}
