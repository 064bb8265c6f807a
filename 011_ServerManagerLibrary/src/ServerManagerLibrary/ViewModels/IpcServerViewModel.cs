namespace ServerManagerLibrary
{
    /// <summary>
    /// A server of the sign-in list: where the service runs and who signs in. A password typed but
    /// not to be remembered is dropped after a successful sign-in, before the list is saved.
    /// </summary>
    public class IpcServerViewModel : BaseViewModel
    {
        public IpcServerViewModel(IpcServerModel model)
        {
            Model = model;
            RememberPswd = !string.IsNullOrEmpty(model.Pswd);
        }

        public IpcServerModel Model { get; }

        public string User
        {
            get => Model.User;
            set
            {
                Model.User = value;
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

        /// <summary>Keep the password in the saved list (a saved password means it was kept).</summary>
        public bool RememberPswd { get; set; }

        /// <summary>Sign in to this server when the sign-in view opens (needs a kept password).</summary>
        public bool AutoLogin { get; set; }

        public bool DisplaySpinner { get; set; }

        /// <summary>A server needs a host and a user.</summary>
        public bool Validate()
        {
            return !string.IsNullOrWhiteSpace(Model.Host) && !string.IsNullOrWhiteSpace(Model.User);
        }

        /// <summary>Drops the password unless it is to be remembered.</summary>
        public void ForgetPswd()
        {
            if (!RememberPswd)
                Model.Pswd = null;
        }

        /// <summary>Back to the defaults: the service's port, no TLS, no password.</summary>
        public void SetDefaultValues()
        {
            Model.Port = new IpcServerModel().Port;
            Model.Encrypt = false;
            Pswd = null;
            RememberPswd = false;
            AutoLogin = false;
            NotifyPropertyChanged(string.Empty);
        }

        public override string ToString() => Model.Name;
    }
}
