/*
 * Takes the previous result from the base monitor's state before querying, then walks the accounts
 * that have a lockout history. An account locked now becomes a Locked item. An account not locked
 * now becomes an Unlocked item only if the previous result held it as locked. Any other account
 * produces no item. The three action-data overrides make every action of this monitor receive
 * lockout-specific data.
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
    /// Reads the user accounts of the directory service that have a lockout history: each locked
    /// account is an item (critical), and so is each account locked at the previous run that is
    /// unlocked now (resolved). With no locked account the result is OK.
    /// </summary>
    public class AccountLockoutMonitor : BaseFunctionMonitor
    {
        private readonly AccountLockoutMonitorModel typeModel;

        public AccountLockoutMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            typeModel = (AccountLockoutMonitorModel)template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.AccountLockout;

        public override Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = Template.TypeModel.CreateResult();
            var rm = (AccountLockoutMonitorResultModel)srm.ResultModel;
            // The as-cast gives null when there is no earlier result or it is of another type; the
            // null-conditional chain below then yields nothing, so no Unlocked items are made.
            var previous = State.SResultModel.ResultModel as AccountLockoutMonitorResultModel;

            var dsModel = DirectoryServicesObject.Instance.Get(typeModel.DirectoryServiceId);
            using (var de = DirectoryServicesObject.Instance.GetDirectoryEntry(dsModel, Log))
            {
                var lockoutDuration = DirectoryServicesHelper.GetDefaultLockoutDuration(de);
                // The searcher comes from a helper that restricts the search to accounts with
                // lockout history, so accounts never locked are not enumerated.
                using (var ds = DirectoryServicesHelper.GetUserAccountsWithLockoutHistory(de))
                {
                    using (SearchResultCollection results = ds.FindAll())
                    foreach (SearchResult user in results)
                    {
                        ThrowIfCancellationRequested();
                        var userName = DirectoryServicesHelper.GetUserName(user);
                        // IsAccountLocked applies the domain's default lockout duration and also
                        // returns the lockout time, which goes into both the item and its
                        // exception.
                        if (DirectoryServicesHelper.IsAccountLocked(user, lockoutDuration, out var lockoutTime))
                        {
                            rm.Set(new AccountLockoutMonitorItemResultModel(userName)
                            {
                                Caption = userName,
                                IsLocked = true,
                                LockoutTime = lockoutTime,
                                State = ResultState.Locked,
                                TriggerMessage = Resources.LOCKED_ACCOUNTS,
                                Exception = new MonitorException(Resources.LOCKED_ACCOUNTS, new Dictionary<string, object> { { Resources.USER, userName }, { Resources.TIME_LOCKED, lockoutTime } }),
                                EndTime = DateTime.Now,
                            });
                        }
                        else if (previous?.Get(userName, null)?.ResultModel is AccountLockoutMonitorItemResultModel was && was.IsLocked)
                        {
                            // An unlock is reported once. Example: run 1 finds bob locked
                            // (Locked); run 2 finds him unlocked, and the previous item has
                            // IsLocked true (Unlocked); run 3 sees IsLocked false and makes no
                            // item for bob.
                            rm.Set(new AccountLockoutMonitorItemResultModel(userName)
                            {
                                Caption = userName,
                                IsLocked = false,
                                State = ResultState.Unlocked,
                                Message = Resources.UNLOCKED_ACCOUNTS,
                                EndTime = DateTime.Now,
                            });
                        }
                    }
                }
            }

            // With no items, SetState is skipped and the state is set to OK directly.
            if (rm.Count > 0)
            {
                rm.SetState();
            }
            else
            {
                rm.State = ResultState.OK;
            }
            rm.EndTime = DateTime.Now;
            return Task.FromResult(srm);
        }

        /// <summary>
        /// The three factories build the same data type and differ only in the ExecutableState they
        /// pass.
        /// </summary>
        protected override MonitorActionData CreateTriggerActionData(SResultModel result)
        {
            return new AccountLockoutMonitorActionData(ExecutableState.Triggered, this, result);
        }

        protected override MonitorActionData CreateCriticalActionData(SResultModel result)
        {
            return new AccountLockoutMonitorActionData(ExecutableState.CriticalTriggered, this, result);
        }

        protected override MonitorActionData CreateRecoveredActionData(SResultModel result)
        {
            return new AccountLockoutMonitorActionData(ExecutableState.Recovered, this, result);
        }
    }
}
