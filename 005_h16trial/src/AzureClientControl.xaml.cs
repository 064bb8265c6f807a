using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for AzureClientControl.xaml
    /// </summary>
    public partial class AzureClientControl : StackPanel
    {
        public AzureClientControl()
        {
            InitializeComponent();
            this.Loaded += MyControl_Loaded;
        }

        private void MyControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached before the work so a later reload neither re-initializes nor steals focus
            // again.
            this.Loaded -= MyControl_Loaded;
            try
            {
                if (DataContext is BaseViewModel viewModel)
                {
                    viewModel.InitializationComplete();
                }

                this.txtRelayNamespace.Focus();
            }
            catch { }
        }
    }
}
