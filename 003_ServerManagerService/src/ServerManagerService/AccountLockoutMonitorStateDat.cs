using ServerManagerLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// The saved state of an account lockout monitor: the accounts locked at the last run, which
    /// the next run compares with to find those unlocked since.
    /// </summary>
    public class AccountLockoutMonitorStateDat : BaseCollectionMonitorStateDat
    {
        /// <summary>Saved-state format version of account lockout monitors.</summary>
        protected override byte Version { get { return 1; } }

        public AccountLockoutMonitorStateDat(HostModel hostModel, TemplateModel templateModel)
            : base(hostModel, templateModel) { }
    }
}
