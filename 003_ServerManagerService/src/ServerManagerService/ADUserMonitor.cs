/*
 * For each account name in the template, runs its own directory lookup by sAMAccountName and turns
 * the answer into one keyed item of a collection result. The domain's default lockout duration is
 * read once per run and passed to every lookup, so lockout expiry is judged the same way for all
 * accounts. The checks go in priority order: not found, then disabled, then locked. Only the first
 * problem is reported for an account.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Checks the template's user accounts in the directory service: one item per account, OK
    /// when the account is there and usable, critical when it is missing, disabled or locked out.
    /// </summary>
    public class ADUserMonitor : BaseFunctionMonitor
    {
        /// <summary>userAccountControl flag of a disabled account.</summary>
        private const int ACCOUNTDISABLE = 0x2;
        private const string USER_ACCOUNT_CONTROL = "userAccountControl";
        private const string SAM_ACCOUNT_NAME = "sAMAccountName";

        private readonly ADUserMonitorModel typeModel;

        public ADUserMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            typeModel = (ADUserMonitorModel)template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.ADUser;

        public override Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = Template.TypeModel.CreateResult();
            var rm = (BaseCollectionResultModel)srm.ResultModel;

            var dsModel = DirectoryServicesObject.Instance.Get(typeModel.DirectoryServiceId);
            using (var de = DirectoryServicesObject.Instance.GetDirectoryEntry(dsModel, Log))
            {
                // Read once for the whole run rather than once per account.
                var lockoutDuration = DirectoryServicesHelper.GetDefaultLockoutDuration(de);
                foreach (var userName in typeModel.UserNames.Items)
                {
                    ThrowIfCancellationRequested();
                    // The configured name is normalised by GetUserName before the lookup, and the
                    // item is keyed and captioned with that normalised name.
                    rm.Set(Check(de, DirectoryServicesHelper.GetUserName(userName), lockoutDuration));
                }
            }
            // Runs after the loop, so the overall state is set only once every item is in place.
            rm.SetState();
            rm.EndTime = DateTime.Now;
            return Task.FromResult(srm);
        }

        private BaseKeyResultModel Check(DirectoryEntry de, string userName, TimeSpan lockoutDuration)
        {
            var irm = new BaseKeyResultModel(userName) { Caption = userName };
            using (var ds = new DirectorySearcher(de))
            {
                // The name goes through EscapeLdapFilterValue before it is spliced into the
                // filter, and the filter also requires a person-class user object.
                ds.Filter = "(&(objectClass=user)(objectCategory=person)(" + SAM_ACCOUNT_NAME + "=" + DirectoryServicesHelper.EscapeLdapFilterValue(userName) + "))";
                ds.PropertiesToLoad.Add(SAM_ACCOUNT_NAME);
                ds.PropertiesToLoad.Add(USER_ACCOUNT_CONTROL);
                ds.PropertiesToLoad.Add(DirectoryServicesHelper.LOCKOUTTIME);
                // FindOne returns null when nothing matches; otherwise it returns the first match.
                var user = ds.FindOne();

                // A null problem means no check failed; each later check runs only when the ones
                // before it passed.
                string problem = null;
                if (user == null)
                {
                    problem = Resources.USER_NOT_FOUND;
                }
                else if (user.Properties.Contains(USER_ACCOUNT_CONTROL) && ((int)user.Properties[USER_ACCOUNT_CONTROL][0] & ACCOUNTDISABLE) != 0)
                {
                    // Example: userAccountControl 514 (0x202) AND 0x2 gives 2, so the account is
                    // disabled; 512 gives 0. An account without the attribute counts as enabled.
                    problem = Resources.ACCOUNT_DISABLED;
                }
                else if (user.Properties.Contains(DirectoryServicesHelper.LOCKOUTTIME) && DirectoryServicesHelper.IsAccountLocked(user, lockoutDuration, out _))
                {
                    // Lockout is judged only when lockoutTime is present; the lockout time that
                    // IsAccountLocked also returns is discarded.
                    problem = Resources.ACCOUNT_LOCKED;
                }

                if (problem == null)
                {
                    irm.State = ResultState.OK;
                    irm.Message = Resources.OK;
                }
                else
                {
                    // A problem makes the item Critical, and its exception names the account.
                    irm.TriggerMessage = problem;
                    irm.Exception = new MonitorException(problem, new Dictionary<string, object> { { Resources.USER, userName } });
                    irm.State = ResultState.Critical;
                }
            }
            // Set for every item, whatever its outcome.
            irm.EndTime = DateTime.Now;
            return irm;
        }
    }
}
