using System;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The email document (EmailDocView): mails the page of a table a viewer shows through the service's email object
    /// (EmailDataTablePageCollection), to the addresses given (none: the administrator's) under the subject given, whose
    /// {TAGS} the service fills in.
    /// </summary>
    public class EmailDocViewModel : DocumentViewModel
    {
        public EmailDocViewModel(DataTableEx dataTable, PageCollectionModel pageCollectionModel) : base(null)
        {
            DataTable = dataTable;
            PageCollectionModel = pageCollectionModel;
            ActionModel = new ActionModel(ActionTypes.Email)
            {
                Name = pageCollectionModel.Name,
                TypeModel = new EmailActionModel { Subject = pageCollectionModel.Name, EmailType = EmailTypes.Html }
            };
            SendCommand = new AsyncCommand(SendAsync);
        }

        public DataTableEx DataTable { get; }

        public PageCollectionModel PageCollectionModel { get; }

        /// <summary>The email action the service runs on the page.</summary>
        public ActionModel ActionModel { get; }

        private EmailActionModel EmailModel => (EmailActionModel)ActionModel.TypeModel;

        public string To
        {
            get => EmailModel.To;
            set
            {
                EmailModel.To = value;
                NotifyPropertyChanged();
            }
        }

        public string Subject
        {
            get => EmailModel.Subject;
            set
            {
                EmailModel.Subject = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>A subject, and each address (separated by commas or semicolons) a valid one.</summary>
        public bool Validate()
        {
            return !string.IsNullOrWhiteSpace(Subject) && (To ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(a => !string.IsNullOrWhiteSpace(a)).All(a => EmailPropertiesTabItemViewModel.IsAddress(a.Trim()));
        }

        /// <summary>The document's Send button.</summary>
        public System.Windows.Input.ICommand SendCommand { get; }

        public async Task SendAsync()
        {
            if (!Validate())
                throw new Exception(Resources.VALIDATION_ERRORS);
            await MainViewModel.Instance.InvokeAsync(EmailPropertiesTabItemViewModel.OBJECT_ID, "EmailDataTablePageCollection", DataTable, PageCollectionModel, ActionModel);
        }

        public override string ToString() => Resources.EMAIL + ": " + PageCollectionModel.Name;
    }
}
