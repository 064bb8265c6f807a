using System;
using System.Windows.Controls;
using System.Windows.Input;

using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for SftpClientControl.xaml
    /// </summary>
    public partial class SftpClientControl : UserControl
    {
        public SftpClientControl()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Any view model deriving from BaseViewModel is told the view is ready once it has
                // loaded.
                if (DataContext is BaseViewModel viewModel) viewModel.InitializationComplete();
            }
            catch (Exception exc)
            {
                Commands.DisplayException(exc);
            }
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled drops the typed characters, so only text accepted by
            // RegExUtil reaches the box; pasting bypasses this event.
            e.Handled = !RegExUtil.IsTextAllowed(e.Text);
        }
    }
}
