namespace ServerManager
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using ServerManagerLibrary;

    /// <summary>
    /// Interaction logic for FileIntegrityMonitorDetailControl.xaml
    /// </summary>
    public partial class FileIntegrityMonitorDetailControl : BaseUserControl
    {
        private FileIntegrityMonitorDetailTabViewModel vm;
        /// <summary>
        /// Initializes a new instance of the <see cref="FileIntegrityMonitorDetailControl"/> class.
        /// </summary>
        public FileIntegrityMonitorDetailControl()
        {
            InitializeComponent();

            // Loaded and Unloaded can fire more than once, for example when a tab is switched away
            // and back, so each reload re-reads the saved choices.
            this.Loaded += this.FileIntegrityMonitorDetailControl_Loaded;
            this.Unloaded += this.FileIntegrityMonitorDetailControl_Unloaded;
        }

        /// <summary>
        /// Handles the Loaded event of the FileIntegrityMonitorDetailControl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void FileIntegrityMonitorDetailControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The DataContext may be unset or of another type when Loaded fires, so the panel
                // then leaves the view model's flags untouched.
                FileIntegrityMonitorDetailTabViewModel vm = this.DataContext as FileIntegrityMonitorDetailTabViewModel;
                if (vm == null)
                {
                    return;
                }

                // The stored view model is what Unloaded writes back from; if DataContext was not
                // this view model at load, it stays as before and Unloaded skips or reuses the
                // earlier one.
                this.vm = vm;

                vm.ShowInfo = ServerManager.Properties.Settings.Default.FimOK;
                vm.ShowNotice = ServerManager.Properties.Settings.Default.FimWarning;
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Handles the Unloaded event of the FileIntegrityMonitorDetailControl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void FileIntegrityMonitorDetailControl_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.vm != null)
                {
                    // Assigning Settings.Default only changes the in-memory values; they reach the
                    // user settings file when Save is called on them.
                    ServerManager.Properties.Settings.Default.FimOK = vm.ShowInfo;
                    ServerManager.Properties.Settings.Default.FimWarning = vm.ShowNotice;
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
