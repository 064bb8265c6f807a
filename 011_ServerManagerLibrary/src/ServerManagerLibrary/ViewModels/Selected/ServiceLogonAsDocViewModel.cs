namespace ServerManagerLibrary
{
    /// <summary>The document that sets the account the service signs in as (ServiceLogonAsDocView, Tools menu).</summary>
    public class ServiceLogonAsDocViewModel : DocumentViewModel
    {
        public ServiceLogonAsDocViewModel() : base(null)
        {
            var model = new HostModel(MainViewModel.Instance?.IpcHost);
            TabVM = new HostWindowsTabViewModel(new HostViewModel(null, model, false), model);
        }

        /// <summary>The service's host, whose sign-in the document edits.</summary>
        public HostWindowsTabViewModel TabVM { get; }

        public override string ToString() => Resources.SERVICE_LOGON_AS;
    }
}
