using System;
using System.Threading.Tasks;
using System.Windows;
using ServerManagerLibrary;
using XPlatformWindowsShared.IO;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for ServerManager2018ImportDocView.xaml
    /// </summary>
    public partial class ServerManager2018ImportDocView : BaseDocumentView
    {
        public ServerManager2018ImportDocView()
        {
            InitializeComponent();

            this.Loaded += UserControl_Loaded;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so the folder prompt runs only on the first load, not again each
            // time the view is re-shown.
            this.Loaded -= UserControl_Loaded;

            try
            {
                // The task is not awaited, so this catch only sees synchronous failures; errors
                // after the first await are left to FireAndForget.
                this.ExecuteAsync().FireAndForget();
            }
            catch (Exception ex)
            {
                Commands.DisplayException.Invoke(ex);
            }
        }

        private async Task ExecuteAsync()
        {
            if (!(DataContext is ServerManager2018ImportDocViewModel documentVm))
            {
                return;
            }

            // A null path means the folder dialog was cancelled, and the document is then closed
            // instead of left empty.
            string path = CommonDialogUtil.SelectFolder(MainWindow.Instance, XPath.CommonCompanyApplicationDataPath);
            if (path == null)
            {
                MainViewModel.Instance.CloseDocumentView(documentVm);
                return;
            }

            await documentVm.ExecuteAsync(path);
        }
    }
}
