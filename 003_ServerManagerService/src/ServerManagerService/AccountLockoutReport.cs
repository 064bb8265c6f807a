/*
 * Builds the account lockout report from two sources: a directory search for domain accounts with
 * lockout history, and parallel WMI queries of Win32_UserAccount on each assigned host.
 * ExecuteWithResult opens the directory entry when a domain scan or AD user validation is
 * configured, builds the lowercased include and exclude lists, then runs the domain scan and the
 * host scans. It finally turns the collected items into one sorted table. Both scans add to a
 * shared ConcurrentBag and filter names through IncludeUser, which the host scans call from
 * several threads. The finished table is kept in the action data that CreateCompleteActionData
 * returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Data;
using ServerManagerLibrary;
using static ServerManagerService.DirectoryServicesHelper;
using Level = XPlatformShared.Level;

namespace ServerManagerService
{
    using static StringExtensions;

    public class AccountLockoutReport : BaseReport
    {
        /// <summary>
        /// Set only during ExecuteWithResult and returned unchanged by CreateCompleteActionData, so
        /// it is null until a run has reached that point.
        /// </summary>
        private TableReportActionData ad;
        /// <summary>
        /// Passed to every IncludeUser call; IncludeUser only hands it to IsADUserValid inside
        /// validateLock.
        /// </summary>
        private Dictionary<string, bool> userHash;
        //
        private List<string> includeUsers;
        /// <summary>
        /// Both lists hold lowercased names once PopulateUserLists has run, and IncludeUser
        /// lowercases its input to match.
        /// </summary>
        private List<string> excludeUsers;
        //
        private DirectoryServiceModel dsModel;
        /// <summary>
        /// Stays null when no directory connection was needed or opening it failed; IncludeUser may
        /// assign it later under validateLock.
        /// </summary>
        private DirectoryEntry de;
        private readonly object validateLock = new object();
        /// <summary>
        /// Written into each domain-scan row and into the error row of a failed domain scan; null
        /// when no directory connection was made.
        /// </summary>
        private string domain;
        //
        private ConcurrentBag<AccountLockoutReportItem> results;
        //
        public AccountLockoutReportModel TypeModel { get; private set; }
        //
        public AccountLockoutReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger)
        {
            // The cast throws InvalidCastException if the report model carries a different type
            // model.
            TypeModel = (AccountLockoutReportModel)Model.TypeModel;
        }
        //
        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            SResultModel srm = new SResultModel(ResultType);

            try
            {
                // A directory connection is needed either to search the domain or to expand and
                // validate the configured users. A failure is only logged, so the run goes on with
                // dsModel and de possibly null.
                if(TypeModel.ScanActiveDirectory || TypeModel.UserFiltersModel.ValidateADUsers)
                {
                    dsModel = DirectoryServicesObject.Instance.Get(TypeModel.DirectoryServiceId, true);
                    domain = dsModel.Domain;
                    de = DirectoryServicesHelper.GetDirectoryEntry(dsModel, this);
                }
            }
            catch(Exception x)
            {
                Log(x);
            }
            //
            PopulateUserLists();
            //
            results = new ConcurrentBag<AccountLockoutReportItem>();
            //
            ad = new TableReportActionData(Model);
            //
            if(TypeModel.ScanActiveDirectory)
            {
                // The domain scan finishes before the host scans start, and both add to the same
                // results bag.
                GetLockedoutDomainAccounts();
            }
            //
            ThrowIfCancellationRequested();
            //
            GetLockedoutAccounts();
            //
            DataTableEx dt = new DataTableEx(Resources.REPORT_NAME_ACCOUNT_LOCKOUT_AD_WMI);
            //
            dt.AddColumn(null, DataTableDataTypes.TID, true);
            dt.AddColumn(Resources.LEVEL, DataTableDataTypes.BIT);
            dt.AddColumn(Resources.DOMAIN, DataTableDataTypes.BIT);
            dt.AddColumn(Resources.HOST, DataTableDataTypes.BIT);
            dt.AddColumn(Resources.USER, DataTableDataTypes.BIT);
            dt.AddColumn(Resources.LOCKOUT_TIME, DataTableDataTypes.DT);
            dt.AddColumn(Resources.ERROR, DataTableDataTypes.BIT);
            //
            foreach(AccountLockoutReportItem i in results.OrderBy(x => x.Domain).ThenBy(x => x.HostName).ThenBy(x => x.UserName).ThenBy(x => x.ErrorMessage).ToList())
            {
                // The bag has no defined order, so rows are sorted by domain, host, user and error
                // text to give a stable table; every host task has finished before this snapshot
                // is taken.
                dt.AddRow(i.ToRow(dt));
            }
            //
            TableReportContentModel cm = new TableReportContentModel();
            cm.DataTables.Add(dt);
            ad.BaseContent = cm;
            //
            ThrowIfCancellationRequested();
            //
            if(Model.DropEmptyReports && ad.IsEmpty)
            {
                // With DropEmptyReports set, a run whose table has no rows reports no content; ad
                // is still assigned, so CreateCompleteActionData returns the empty table.
                srm.Message = Resources.REPORT_DROPPED_EMPTY;
                srm.IsNoContent = true;
                Log(Level.Notice, srm.Message);
                return srm;
            }
            //
            srm.Message = Resources.REPORT_COMPLETED;
            Log(Level.Info, srm.Message);
            // Awaits an already completed task, so the whole method runs synchronously to its end.
            await Task.CompletedTask;
            return srm;
        }
        //
        public override ActionData CreateCompleteActionData(SResultModel result)
        {
            return ad;
        }
        //
        private void GetLockedoutDomainAccounts()
        {
            try
            {
                //
                Log(Level.Info, Resources.ACCOUNT_LOCKOUT_MONITOR_SCANNING_AD);
                //
                string prefix = dsModel != null && !string.IsNullOrEmpty(dsModel.Host) ? string.Format("LDAP://{0}/", dsModel.Host) : "LDAP://";
                //
                TimeSpan lockoutDuration = GetDefaultLockoutDuration(de);
                //
                Log(Level.Info, string.Format("{0}: {1}", Resources.ACCOUNT_LOCKOUT_DEFAULT_DURATION, lockoutDuration));
                //
                using(SearchResultCollection src = GetUserAccountsWithLockoutHistory(de).FindAll())
                foreach(SearchResult sr in src)
                {
                    //
                    ThrowIfCancellationRequested();
                    //
                    string userName = GetUserName(sr);
                    //
                    if(!IncludeUser(userHash, userName, false))
                    {
                        // validate is false here, so domain users are checked against the include
                        // and exclude lists only, never through IsADUserValid.
                        continue;
                    }
                    //
                    TimeSpan duration;
                    //
                    try
                    {
                        // A user with msDS-ResultantPSO has a password settings object whose
                        // msDS-LockoutDuration is used instead of the domain default.
                        if(sr.Properties.Contains("msDS-ResultantPSO"))
                        {
                            string pso = (string)sr.Properties["msDS-ResultantPSO"][0];
                            DirectoryEntry psoDe = DirectoryServicesHelper.GetDirectoryEntryFromPath(prefix + pso, dsModel, logger);
                            try
                            {
                                // The stored value is a negative count of 100-ns ticks, so
                                // Math.Abs gives the TimeSpan: -18000000000 becomes 30 minutes. A
                                // value of -1 is first turned into 0, a zero duration.
                                long l = DirectoryServicesHelper.GetInt64(psoDe, "msDS-LockoutDuration");
                                if(l == -1)
                                {
                                    l = 0;
                                }
                                duration = new TimeSpan(Math.Abs(l));
                                if(Logger.Instance.LogDebug)
                                    Log(Level.Debug, string.Format("{0}: {1}  {2}  {3}", Resources.USER, userName, Resources.ACCOUNT_LOCKOUT_PSO_DURATION, duration));
                            }
                            catch(COMException x)
                            {
                                // Only this one COM error code falls back to the domain default;
                                // any other COM error is logged with the PSO path and the user is
                                // skipped without calling ApplyDuration.
                                if(x.ErrorCode == -2147016694)
                                {
                                    duration = lockoutDuration;
                                }
                                else
                                {
                                    Log(Level.Error, x.Message + "  " + Resources.PATH + ": " + psoDe.Path);
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            duration = lockoutDuration;
                        }
                    }
                    catch(Exception x)
                    {
                        // Any other failure, including reading the PSO name, still evaluates the
                        // user with the domain default.
                        Log(Level.Error, x.Message);
                        duration = lockoutDuration;
                    }
                    //
                    ApplyDuration(sr, duration);
                }
            }
            catch(Exception x)
            {
                // A failure of the search itself ends the domain scan and records one error row
                // with the domain and no host; users already added stay in results.
                results.Add(new AccountLockoutReportItem(domain, null, x));
                //
                Log(Level.Error, Resources.DIRECTORY_SERVICES_QUERY_ERROR + " " + x.Message);
            }
        }
        //
        private void ApplyDuration(SearchResult user, TimeSpan lockoutDuration)
        {
            //
            string userName = GetUserName(user);
            //
            if(!user.Properties.Contains("lockouttime"))
            {
                // An account with no lockouttime attribute has never been locked and produces no
                // row.
                if(Logger.Instance.LogDebug)
                    Log(Level.Debug, Resources.ACCOUNT_LOCKOUT_NEVER_LOCKED + "  " + Resources.USER + ": " + userName);
            }
            else
            {
                // IsAccountLocked decides from lockouttime and the given duration; the out value
                // is also used for logging when the account is not locked.
                if(IsAccountLocked(user, lockoutDuration, out DateTime lockoutTime))
                {
                    //
                    Log(Level.Notice, string.Format("{0}  {1}: {2}  {3}: {4}", Resources.ACCOUNT_LOCKOUT_LOCKED, Resources.USER, userName, Resources.SINCE, lockoutTime));
                    //
                    results.Add(new AccountLockoutReportItem(domain, userName, lockoutTime));
                }
                else
                {
                    // Only a nonzero past lockout time is written to the debug log.
                    if(lockoutTime.Ticks > 0 && Logger.Instance.LogDebug)
                        Log(Level.Debug, string.Format("{0}: {1}  {2}: {3}", Resources.USER, userName, Resources.ACCOUNT_LAST_LOCKED_OUT_AT, lockoutTime));
                }
            }
        }
        //
        private void PopulateUserLists()
        {
            //
            includeUsers = new List<string>();
            excludeUsers = new List<string>();
            // userHash starts empty on each run, so validation results are not kept between runs.
            userHash = new Dictionary<string, bool>();
            //
            if(TypeModel.UserFiltersModel.ValidateADUsers)
            {
                // With validation on, each configured entry is expanded by GetUserList against de,
                // which may still be null; a null result adds no names.
                foreach(string user in TypeModel.UserFiltersModel.IncludeUsers.Items)
                {
                    ThrowIfCancellationRequested();
                    //
                    List<string> l = DirectoryServicesHelper.GetUserList(de, user, (level, message) => { Log(level, message); });
                    //
                    if(l != null)
                    {
                        includeUsers.AddRange(l);
                    }
                }
                //
                foreach(string user in TypeModel.UserFiltersModel.ExcludeUsers.Items)
                {
                    ThrowIfCancellationRequested();
                    //
                    List<string> l = DirectoryServicesHelper.GetUserList(de, user, (level, message) => { Log(level, message); });
                    //
                    if(l != null)
                    {
                        excludeUsers.AddRange(l);
                    }
                }
            }
            else
            {
                // Without validation the names are used exactly as configured.
                includeUsers.AddRange(TypeModel.UserFiltersModel.IncludeUsers.Items);
                excludeUsers.AddRange(TypeModel.UserFiltersModel.ExcludeUsers.Items);
            }
            //
            includeUsers = includeUsers.ConvertAll(i => i.ToLower());
            excludeUsers = excludeUsers.ConvertAll(i => i.ToLower());
        }
        //
        public bool IncludeUser(Dictionary<string, bool> userHash, string user, bool validate)
        {
            //
            user = user.ToLower();
            //
            lock(validateLock)
            {
                if(validate && (de == null))
                {
                    // Host scans may need validation even when no domain scan opened an entry. Scan
                    // threads take this lazy assignment one at a time.
                    de = DirectoryServicesObject.Instance.GetDefaultDirectoryEntry(null);
                }
                //
                if((TypeModel.UserFiltersModel.ValidateADUsers && validate) && !DirectoryServicesHelper.IsADUserValid(de, userHash, user))
                {
                    // Validation applies only when both the report option and the caller's
                    // validate flag are set; IsADUserValid runs inside the lock because de and
                    // userHash are shared across host threads.
                    return false;
                }
            }
            //
            if((includeUsers != null) && (includeUsers.Count > 0))
            {
                // A non-empty include list decides: the user must be on it and not on the exclude
                // list. With include {alice, bob} and exclude {bob}, "Bob" gives false, "carol"
                // gives false and "alice" gives true.
                bool b = includeUsers.Contains(user);
                //
                if(b && ((excludeUsers != null) && (excludeUsers.Count > 0)))
                {
                    b = !excludeUsers.Contains(user);
                }
                //
                return b;
            }
            //
            if((excludeUsers != null) && (excludeUsers.Count > 0))
            {
                // With only an exclude list everyone not on it is included; with neither list
                // everyone is included.
                return !excludeUsers.Contains(user);
            }
            //
            return true;
        }
        //
        private void Scan(HostModel hostModel)
        {
            try
            {
                ThrowIfCancellationRequested();
                //
                Log(Level.Info, Resources.SCANNING.AppendKvp(Resources.HOST, hostModel));
                //
                System.Management.ManagementScope scope = ServerManagerWindowsLibrary.WmiHelper.GetManagementScope(hostModel);
                //
                System.Management.SelectQuery query = new System.Management.SelectQuery($"Select * from Win32_UserAccount");
                //
                using(System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(scope, query))
                {
                    foreach(System.Management.ManagementObject mo in searcher.Get())
                    {
                        ThrowIfCancellationRequested();
                        //
                        using(mo)
                        {
                            string name = (string)mo["name"];
                            //
                            if(!IncludeUser(userHash, name, TypeModel.UserFiltersModel.ValidateADUsers))
                            {
                                // Host accounts are validated against AD only when ValidateADUsers
                                // is on, and that check may open the default directory entry
                                // inside IncludeUser.
                                continue;
                            }
                            //
                            if((bool)mo["Lockout"])
                            {
                                // Only accounts whose Lockout property is true are reported.
                                Log(Level.Notice, Resources.ACCOUNT_LOCKOUT_LOCKED + "  " + Resources.USER + ": " + name);
                                //
                                results.Add(new AccountLockoutReportItem(hostModel.ToString(), name));
                            }
                        }
                    }
                }
            }
            catch(Exception x)
            {
                // A scan stopped by cancellation ends without an error row; any other failure adds
                // one error row for the host, and accounts already added stay.
                if(Canceled)
                {
                    return;
                }
                //
                Log(Level.Error, string.Format("{0}  {1}: {2}  {3}: {4}", Resources.ACCOUNT_LOCKOUT_HOST_SCAN_ERROR, Resources.HOST, hostModel, Resources.ERROR, x.Message));
                //
                results.Add(new AccountLockoutReportItem(null, hostModel.ToString(), x));
            }
        }
        //
        private void GetLockedoutAccounts()
        {
            // The report thread blocks until every host scan has finished, so results is complete
            // before the table is built. Scan catches exceptions raised in its body, so one
            // failing host does not break the wait.
            List<Task> tasks = new List<Task>();
            //
            foreach(HostModel hostModel in HostsObject.Instance.GetAssignedHostTree(Model))
            {
                // Each host scan runs on its own thread-pool task. Shared state (results, de,
                // userHash) is touched from several threads; de and userHash only under a lock.
                tasks.Add(Task.Run(() => this.Scan(hostModel)));
            }
            //
            Task.WhenAll(tasks).Wait();
        }
    }
}
