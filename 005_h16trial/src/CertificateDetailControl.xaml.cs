using System;
using System.Windows;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for CertificateDetailControl.xaml
    /// </summary>
    public partial class CertificateDetailControl : System.Windows.Controls.UserControl
    {
        public CertificateDetailControl()
        {
            InitializeComponent();
            this.Loaded += UserControl_Loaded;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unhooked before loading so the view model's Load runs once, even when the tab is
                // reloaded or Load throws.
                this.Loaded -= UserControl_Loaded;
                if (DataContext is TabItemViewModel vm)
                {
                    vm.Load();
                }
            }
            catch (Exception ex)
            {
                // Load errors are only logged, so the detail view still opens.
                MainViewModel.Instance.Log(ex);
            }
        }
    }
}
