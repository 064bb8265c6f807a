using System;
using System.Windows;
namespace ServerManager
{
    /// <summary>
    /// Interaction logic for DataProviderPageView.xaml
    /// </summary>
    public partial class DataProviderPageView : BaseUserControl
    {
        public DataProviderPageView() : base()
        {
            InitializeComponent();
            this.Loaded += Control_Loaded;
        }

        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Puts the cursor in the name box as soon as the page appears; a focus error is
                // shown to the user instead of ending loading.
                txtName.Focus();
            }
            catch (Exception ex)
            {
                ServerManagerLibrary.Commands.DisplayException(ex);
            }
        }
    }
}
