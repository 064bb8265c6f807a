using System;
using ServerManagerLibrary;
using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for SelectDirectoryServicePathControl.xaml
    /// </summary>
    public partial class SelectDirectoryServicePathControl : UserControl
    {
        public SelectDirectoryServicePathControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Errors from opening the dialog or applying the selection are shown to the user rather
        /// than propagated out of the click handler.
        /// </summary>
        void SelectPath(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var dlg = new SelectDirectoryServicePathWindow()
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                var ret = dlg.ShowDialog();
                // ShowDialog returns null or false when the dialog is cancelled or closed, so the
                // settings are changed only on an explicit true result.
                if (ret.HasValue && ret.HasValue && ret.Value)
                {
                    // When the DataContext is not an AutoConfigPropertiesTabViewModel, the
                    // selection is silently dropped.
                    var vm = DataContext as AutoConfigPropertiesTabViewModel;
                    vm?.Set(dlg.SelectedVM.Model);
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }

}
