using System;
using System.Collections;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for AddGroupWindow.xaml
    /// </summary>
    public partial class AddGroupWindow : Window, IDataErrorInfo, INotifyDataErrorInfo
    {
        public bool HasErrors { get; set; }
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
        public virtual string Error => null;

        public string GroupName { get; set; } = string.Empty;

        public GroupViewModel VM { get; private set; }

        private readonly TreeNodeViewModel parent;
        private bool initialized;

        /// <summary>
        /// The sender's type picks which top-level group collection becomes the parent; any other
        /// sender leaves parent null and Save then fails.
        /// </summary>
        public AddGroupWindow(object sender)
        {
            this.InitializeComponent();

            if (sender is SelectHostGroupsViewModel)
            {
                parent = MainViewModel.Instance.HostVMs;
            }
            else if (sender is SelectTemplateGroupsViewModel)
            {
                parent = MainViewModel.Instance.TemplateVMs;
            }
            else if (sender is SelectReportGroupsViewModel)
            {
                parent = MainViewModel.Instance.ReportVMs;
            }

            // The window binds to itself so GroupName and the validation indexer are seen directly
            // by the XAML.
            this.DataContext = this;
            this.Loaded += this.Windows_loaded;
        }

        private void Windows_loaded(object sender, RoutedEventArgs e)
        {
            // Validation stays silent until the window has loaded, so an empty name is not flagged
            // red before the user types.
            this.initialized = true;
            this.txtName.Focus();
        }

        private void OK(object sender, RoutedEventArgs e)
        {
            // Save catches and displays its own exceptions, so the task can be discarded here.
            this.Save().FireAndForget(null);
        }

        private async Task Save()
        {
            try
            {
                // Trimming first makes a name of only spaces count as empty and fail validation.
                GroupName = GroupName.Trim();
                if (!Validate()) throw new Exception(ServerManagerLibrary.Resources.VALIDATION_ERROR_NAME);

                ExplorerObjectTypes type = 0;

                // The three checks are independent, so the parent's ancestor type alone decides
                // which group kind is created; type stays 0 only if none match.
                if (parent.FindAncestor<HostsViewModel>() != null)
                {
                    type = ExplorerObjectTypes.HostGroup;
                    var model = await MainViewModel.Instance.CreateModel(new GroupModel(type, GroupName, parent.Id));
                    VM = new HostGroupViewModel(parent, model);
                }

                if (parent.FindAncestor<TemplatesViewModel>() != null)
                {
                    type = ExplorerObjectTypes.TemplateGroup;
                    var model = await MainViewModel.Instance.CreateModel(new GroupModel(type, GroupName, parent.Id));
                    VM = new TemplateGroupViewModel(parent, model);
                }

                if (parent.FindAncestor<ReportsViewModel>() != null)
                {
                    type = ExplorerObjectTypes.ReportGroup;
                    var model = await MainViewModel.Instance.CreateModel(new GroupModel(type, GroupName, parent.Id));
                    VM = new ReportGroupViewModel(parent, model);
                }

                // Setting DialogResult closes the window; it is reached only after a model was
                // created, so failures keep the dialog open.
                DialogResult = true;
            }
            catch (Exception exc)
            {
                Commands.DisplayException(exc);
            }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public string this[string columnName]
        {
            get
            {
                // Before Loaded no column reports an error; afterwards only GroupName is checked.
                if (!this.initialized) return null;
                else if (columnName == "GroupName") return ValidateName();

                return null;
            }
        }

        public IEnumerable GetErrors(string propertyName)
        {
            // The list holds a single entry that is null when the property is valid.
            return new System.Collections.Generic.List<string> { this[propertyName] };
        }

        /// <summary>
        /// HasErrors is set, reported and then cleared within one call, so it never stays true
        /// between validations.
        /// </summary>
        public bool Validate()
        {
            var nameOK = IsNameValid();
            if (!nameOK)
            {
                HasErrors = true;
                RaiseErrorsChanged(this, "GroupName");
            }

            if (HasErrors)
            {
                HasErrors = false;
                return false;
            }

            return true;
        }

        public string ValidateName()
        {
            if (!IsNameValid()) return ServerManagerLibrary.Resources.VALIDATION_ERROR_NAME;
            return null;
        }

        public bool IsNameValid()
        {
            return !string.IsNullOrEmpty(GroupName);
        }

        protected void RaiseErrorsChanged(object sender, string propertyName)
        {
            ErrorsChanged?.Invoke(sender, new DataErrorsChangedEventArgs(propertyName));
        }
    }
}
