using System;
using System.Windows;

using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for SelectFileWindow.xaml
    /// </summary>
    public partial class SelectFileWindow : WindowBase
    {
        #region Variables
        public ISelectFileViewModel VM;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public SelectFileWindow(ISelectFileViewModel vm)
        {
            // Set before InitializeComponent so bindings resolve against the view model while the
            // XAML is built, then set again below alongside VM.
            DataContext = vm;

            // Required for WPF
            InitializeComponent();

            // Restore the saved window state
            LoadWindowState();
            Loaded += SelectFileWindow_Loaded;

            // Bind view model to this window
            VM = vm;
            DataContext = vm;
        }

        private void SelectFileWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Runs after the window is shown, so work done here can rely on the visual tree
                // and restored window state being in place.
                VM.InitializationComplete();
            }
            catch (Exception ex) { Commands.DisplayException(ex); }
        }

        private void OK(object sender, RoutedEventArgs e)
        {
            try
            {
                // Save the results
                VM.UpdateFileName();
                // Set only after UpdateFileName succeeds; if it throws, the dialog stays open and
                // the error is shown.
                DialogResult = true;
            }
            catch (Exception ex) { Commands.DisplayException(ex); }
        }

        private void CreateDirectory(object sender, RoutedEventArgs e)
        {
            try
            {
                // Create the folder
                NewDirectoryWindow dlg = new NewDirectoryWindow(VM.HostModel, VM.CurrentPath)
                {
                    Owner = MainWindow.Instance
                };

                // ShowDialog returns a nullable bool, so only an explicit true counts as a created
                // folder; closing the dialog does nothing.
                if (dlg.ShowDialog() == true)
                {
                    VM.OnDirectoryCreated(dlg.Value);
                }
            }
            catch (Exception ex) { Commands.DisplayException(ex); }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
