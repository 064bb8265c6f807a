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

        /// <summary>The object's name and, under it, the settings of its model (the vm's copy), as its properties document lists them.</summary>
        public ObjectPropertiesWindow(IObjectViewModel vm, BaseModel model)
        {
            InitializeComponent();
            LoadWindowState();
            DataContext  = vm;
            settings.Content = new ModelFieldsTabViewModel(null, new[] { model });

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
