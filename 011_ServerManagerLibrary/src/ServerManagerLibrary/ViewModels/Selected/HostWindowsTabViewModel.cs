namespace ServerManagerLibrary
{
    /// <summary>
    /// A host's Windows sign-in: the service account (LogonAsService) or a user with password and domain (LogonAsUser).
    /// The service log-on document and the startup wizard edit the service's own host with it.
    /// </summary>
    public class HostWindowsTabViewModel : BaseViewModel
    {
        public HostWindowsTabViewModel(HostViewModel hostVM, HostModel model)
        {
            HostVM = hostVM;
            Model = model;
        }

        public HostViewModel HostVM { get; }

        public HostModel Model { get; }

        public string HostName => Model.Name;

        public bool? LogonAsUser
        {
            get => Model.LogonAs;
            set
            {
                Model.LogonAs = value == true;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(LogonAsService));
            }
        }

        public bool? LogonAsService
        {
            get => !Model.LogonAs;
            set => LogonAsUser = value != true;
        }

        public string UserName
        {
            get => Model.UserName;
            set
            {
                Model.UserName = value;
                NotifyPropertyChanged();
            }
        }

        public string Pswd
        {
            get => Model.Pswd;
            set
            {
                Model.Pswd = value;
                NotifyPropertyChanged();
            }
        }

        public string Domain
        {
            get => Model.Domain;
            set
            {
                Model.Domain = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>Signing in as a user needs the user's name.</summary>
        public bool Validate() => LogonAsUser != true || !string.IsNullOrWhiteSpace(UserName);

        public override string ToString() => Resources.WINDOWS;
    }
}
