using System;
using System.Net.Mail;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The options document's email tab: the service's SMTP server, its backup and the addresses mail is sent from and to,
    /// read from and saved to the service's email object (ReadEx, UpdateEx).
    /// </summary>
    public class EmailPropertiesTabItemViewModel : BaseViewModel
    {
        /// <summary>The service's email options object.</summary>
        public const string OBJECT_ID = "28958E4471EC469FBCF55932F279FAD4";

        private EmailOptionsExModel model = new EmailOptionsExModel();

        /// <summary>The primary and backup options being edited.</summary>
        public EmailOptionsExModel Model
        {
            get => model;
            private set
            {
                model = value;
                NotifyPropertyChanged();
            }
        }

        public async Task LoadAsync()
        {
            Model = (EmailOptionsExModel)await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "ReadEx");
        }

        /// <summary>
        /// The primary server needs a server name, a port and a valid sender address (and a valid administrator address
        /// when one is given); the backup server the same, when it is used.
        /// </summary>
        public bool Validate() => Validate(Model.PrimaryModel) && (!Model.IsBackupEnabled || Validate(Model.BackupModel));

        private static bool Validate(EmailOptionsModel options)
        {
            return !string.IsNullOrWhiteSpace(options.Server) && options.Port > 0 && options.Port <= ushort.MaxValue
                && IsAddress(options.From) && (string.IsNullOrEmpty(options.AdminEmail) || IsAddress(options.AdminEmail));
        }

        internal static bool IsAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return false;
            try
            {
                return new MailAddress(address).Address == address.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public async Task SaveAsync()
        {
            if (!Validate())
                throw new Exception(Resources.VALIDATION_ERRORS);
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "UpdateEx", Model);
        }

        public override string ToString() => Resources.EMAIL;
    }
}
