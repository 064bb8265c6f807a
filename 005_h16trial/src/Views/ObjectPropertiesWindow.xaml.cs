using System;
using System.Threading.Tasks;
using ServerManagerLibrary;

namespace ServerManager.Views
{
    public partial class ObjectPropertiesWindow : WindowBase
    {

        /// <summary>
        /// Null whenever DataContext is not an IObjectViewModel.
        /// </summary>
        private IObjectViewModel VM => DataContext as IObjectViewModel;

        public ObjectPropertiesWindow(IObjectViewModel vm)
        {
            InitializeComponent();
            LoadWindowState();
            DataContext  = vm;

            // I want to make sure the window has finished loading before focus, don't use Activated
            Loaded += Window_Loaded;
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                txtName.Focus();
                // Called after focus is set; if it throws, the error is shown and the window stays
                // open.
                VM.InitializationComplete();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        #region OK and Cancel Button clicks

        private void OK(object sender, System.Windows.RoutedEventArgs e) => SaveAsync().FireAndForget();

        private async Task SaveAsync()
        {
            await VM.Save(true);
            // Set only after Save completes, so the dialog closes after the save.
            DialogResult = true;
        }

        private void Click(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;

        #endregion
    }
}
