using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;


namespace ServerManager
{
    // Interaction logic for ServiceLogonAsDocView.xaml
    //
    public partial class ServiceLogonAsDocView : BaseDocumentView
    {
        //
        // Constructor.
        //
        public ServiceLogonAsDocView()
        {
            this.InitializeComponent();
        }

        //
        // This link now allows the BasedDocumentView class to control the spinner display.
        //
        public bool DisplaySpinner { get { return false; } }

        //
        // On click of OK button.
        //
        // DEVNOTE: If the user clicks save in a business dialog then it is good if
        // they don't have to click Save in the ribbon also.  So rather than take the
        // easy way out and do a queued command (like New and Delete) we explicitly call
        // the Save function.
        //
        private void OK(object sender, RoutedEventArgs e)
        {
            // The click handler cannot await, so the save runs unawaited and FireAndForget
            // receives its task; the handler returns before the save ends.
            SaveAsync().FireAndForget(null);
        }

        //
        // On Save :- invoked on OK.
        //
        private async Task SaveAsync()
        {
            //
            // As services save on explicit pressing of Save need to check validation result
            //
            if (await this.ctrl.SaveAsync() == true)
            {
                // The view closes only when the save reports true; on a false result or a failed
                // validation the view stays open so the administrator can correct the entries.
                MainViewModel.Instance.CloseDocumentView<ServiceLogonAsDocViewModel>();
            }
        }

    } // End class.
} // End namespace.
