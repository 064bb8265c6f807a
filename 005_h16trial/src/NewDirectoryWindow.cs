using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;


namespace ServerManager
{
    /// <summary>
    /// Bindings with error reporting ask for errors one property at a time. Null means valid, so
    /// only a null or empty Name shows an error.
    /// </summary>
    public class NewFolderViewModel : BaseViewModel, System.ComponentModel.IDataErrorInfo
    {
        public string Name { get; set; }

        public string Error => null;

        public string this[string columnName]
        {
            get
            {
                if (columnName == nameof(Name))
                    return (!string.IsNullOrEmpty(Name)) ? null : Resources.VALIDATION_ERROR_VALUE;

                return null;
            }
        }
    }

    public partial class NewDirectoryWindow : Window
    {
        HostModel hostModel;
        string path;

        public NewFolderViewModel VM { get; private set; }
        public FileSystemItemModel Value { get; private set; }

        public NewDirectoryWindow(HostModel hostModel, string path)
        {
            InitializeComponent();

            this.hostModel = hostModel;
            this.path = path;

            VM = new NewFolderViewModel();
            DataContext = VM;

            txtName.Focus();
        }

        private void OK(object sender, RoutedEventArgs e)
        {
            // Save catches its own exceptions, so nothing escapes this unawaited call.
            Save().FireAndForget();
        }

        private async System.Threading.Tasks.Task Save()
        {
            try
            {
                // Value is set before DialogResult, so the caller can read it once ShowDialog
                // returns.
                Value = await MainViewModel.Instance.CreateDirectory(hostModel, path, VM.Name);
                // Setting DialogResult closes the dialog. On failure the error is shown and the
                // window stays open for another try.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
