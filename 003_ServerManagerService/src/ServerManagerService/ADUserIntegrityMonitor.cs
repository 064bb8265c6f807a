/*
 * Runs one directory search for every person-class user account, builds a sorted list of their
 * names, and compares it with the list held in the result of the base monitor's State. Added and
 * Removed are filled only when that earlier list is non-empty. Any difference in either direction
 * makes the result a Warning with both lists in its exception; otherwise it is OK with the account
 * count.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Reads the user accounts of the directory service and compares them with those of the
    /// previous run: accounts added or removed since then are a warning. The first run only
    /// records the accounts.
    /// </summary>
    public class ADUserIntegrityMonitor : BaseFunctionMonitor
    {
        private const string SAM_ACCOUNT_NAME = "sAMAccountName";

        private readonly ADUserIntegrityMonitorModel typeModel;

        public ADUserIntegrityMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            // The cast throws InvalidCastException when the template carries a different type
            // model, so this monitor is only built for integrity-monitor templates.
            typeModel = (ADUserIntegrityMonitorModel)template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.ADUserIntegrity;

        public override Task<SResultModel> ExecuteWithResult(object sender)
        {
            // The result envelope comes from the template's type model, and its inner model is
            // cast to the integrity result type, so that type model must create one.
            var srm = Template.TypeModel.CreateResult();
            var rm = (ADUserIntegrityMonitorResultModel)srm.ResultModel;

            var dsModel = DirectoryServicesObject.Instance.Get(typeModel.DirectoryServiceId);
            using (var de = DirectoryServicesObject.Instance.GetDirectoryEntry(dsModel, Log))
            using (var ds = new DirectorySearcher(de))
            {
                ds.Filter = "(&(objectClass=user)(objectCategory=person))";
                ds.PropertiesToLoad.Add(SAM_ACCOUNT_NAME);
                // A nonzero PageSize turns on paged search, so directories holding more accounts
                // than the server returns per query are still read in full.
                ds.PageSize = 1000;
                using (SearchResultCollection results = ds.FindAll())
                foreach (SearchResult user in results)
                {
                    // Checked per account, so a large directory can be abandoned partway through.
                    ThrowIfCancellationRequested();
                    rm.Users.Add(DirectoryServicesHelper.GetUserName(user));
                }
            }
            // Sorting without regard to case keeps the stored list in a stable order from run to
            // run.
            rm.Users.Sort(StringComparer.OrdinalIgnoreCase);

            // The accounts of the previous run are those of the saved result, when there is one.
            if (State.SResultModel.ResultModel is ADUserIntegrityMonitorResultModel previous && previous.Users.Count > 0)
            {
                // Except is a case-insensitive set difference. Example: previous {alice, bob} and
                // current {Alice, carol} give Added {carol} and Removed {bob}. A previous run that
                // found no accounts counts as no baseline, so nothing is compared.
                rm.Added = rm.Users.Except(previous.Users, StringComparer.OrdinalIgnoreCase).ToList();
                rm.Removed = previous.Users.Except(rm.Users, StringComparer.OrdinalIgnoreCase).ToList();
            }

            if (rm.Added.Count > 0 || rm.Removed.Count > 0)
            {
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, new Dictionary<string, object>
                {
                    { Resources.ADDED, string.Join(", ", rm.Added) },
                    { Resources.REMOVED, string.Join(", ", rm.Removed) },
                });
                rm.State = ResultState.Warning;
            }
            else
            {
                rm.State = ResultState.OK;
                // The OK message reports only how many accounts were found.
                rm.Message = $"{Resources.USERNAME}: {rm.Users.Count}";
            }
            rm.EndTime = DateTime.Now;
            return Task.FromResult(srm);
        }
    }
}
