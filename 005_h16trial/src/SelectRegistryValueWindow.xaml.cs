using ServerManagerLibrary;
using System;
using System.Windows;
using XPlatformShared.Data;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for SelectRegistryValueWindow.xaml
    /// </summary>
    public partial class SelectRegistryValueWindow : WindowBase
    {
        public SelectRegistryValueViewModel VM;

        /// <summary>
        /// Window state is restored right after the XAML is built and before the view model is
        /// attached, so restoring layout never depends on the view model.
        /// </summary>
        public SelectRegistryValueWindow(SelectRegistryValueViewModel vm)
        {
            InitializeComponent();
            this.LoadWindowState();

            this.VM = vm;
            this.DataContext = vm;
            this.Loaded += this.SelectFileWindow_Loaded;
        }

        /// <summary>
        /// Initialization of the view model waits for Loaded so it runs only once the window's
        /// visual tree exists; any failure is shown to the user and the window stays open.
        /// </summary>
        void SelectFileWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.VM.InitializationComplete();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// The dialog closes with a true result only if UpdateKey succeeds; if it throws, the error
        /// is shown and the window stays open, so the caller never sees true for an update that
        /// failed.
        /// </summary>
        private void OK(object sender, RoutedEventArgs e)
        {
            try
            {
                this.VM.UpdateKey();
                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
