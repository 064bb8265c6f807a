using System;
using System.Windows;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for StartupWizardDocView.xaml
    /// </summary>
    public partial class StartupWizardDocView : BaseDocumentView
    {
        public StartupWizardDocView() : base()
        {
            InitializeComponent();
            this.Loaded += Control_Loaded;
        }

        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // Unhooked first, so the view model is initialized once even if the view is loaded
            // again, as happens when it is re-added to the tree.
            this.Loaded -= Control_Loaded;
            try
            {
                if (DataContext is ServerManagerLibrary.BaseViewModel vm)
                {
                    vm.InitializationComplete();
                }
            }
            catch (Exception ex)
            {
                ServerManagerLibrary.Commands.DisplayException(ex);
            }
        }
    }
}
