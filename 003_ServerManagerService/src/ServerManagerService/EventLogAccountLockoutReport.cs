/*
 * Builds a per-host, per-account summary from two lockout-related event IDs. For each repository
 * log, Initialize(repLog) selects or creates that host's account dictionary and makes it current.
 * ProcessEntry then writes into the current dictionary, so the per-log Initialize must run before
 * any of that log's entries are processed. Complete flattens all hosts, keeps only accounts still
 * locked out unless ShowAll is set, sorts by display host and then account, and adds one table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    public class EventLogAccountLockoutReport : BaseSecurityEventLogReport<EventLogAccountLockoutReportModel>
    {
        #region Constants

        /// <summary>
        /// Both IDs have a matching case in ProcessEntry.
        /// </summary>
        private readonly int[] EVENT_IDS = { 4740, 4767 };

        #endregion

        #region Members

        /// <summary>
        /// Passed to IncludeUser with every account name, and it lives for the whole run.
        /// </summary>
        private Dictionary<string, bool> userHash;
        /// <summary>
        /// The current host's inner dictionary from instanceEntries, keyed by account name; it is
        /// null until Initialize(repLog) runs.
        /// </summary>
        private Dictionary<string, AccountLockoutEntry> accountLockoutSummaryItems;
        /// <summary>
        /// Keyed by host and then by account name; Complete and IsEmpty read all hosts from here.
        /// </summary>
        private Dictionary<string, Dictionary<string, AccountLockoutEntry>> instanceEntries;

        #endregion

        public EventLogAccountLockoutReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger)
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            EventIds = new HashSet<int>(EVENT_IDS);
            instanceEntries = new Dictionary<string, Dictionary<string, AccountLockoutEntry>>();
            userHash = new Dictionary<string, bool>();
        }

        protected override void Initialize(ServerManagerWindowsLibrary.LogRepository.IRepositoryLog<CBEventLogEntry> repLog)
        {
            // A host seen again, for example through a second source, reuses its dictionary, so
            // its events merge into the same account rows.
            if (!instanceEntries.ContainsKey(repLog.Host))
            {
                accountLockoutSummaryItems = new Dictionary<string, AccountLockoutEntry>();
                instanceEntries.Add(repLog.Host, accountLockoutSummaryItems);
            }
            else
            {
                accountLockoutSummaryItems = instanceEntries[repLog.Host];
            }
        }

        protected override bool ProcessEntry(HostModel hostmodel, CBEventLogEntry entry)
        {
            try
            {
                // Both cases apply the user filter first, then create or extend one row per
                // account name. Other IDs match no case and return true without storing anything.
                switch (entry.EventId)
                {
                    case 4740:
                        SecurityEntry4740 entry4740 = new SecurityEntry4740(entry);
                        if (!IncludeUser(userHash, entry4740.AccountName))
                        {
                            return false;
                        }
                        else if (!accountLockoutSummaryItems.ContainsKey(entry4740.AccountName))
                        {
                            // The first event for an account creates its row; later events for the
                            // same name are appended to that row instead of adding new ones.
                            accountLockoutSummaryItems.Add(entry4740.AccountName, new AccountLockoutEntry(entry4740));
                        }
                        else
                        {
                            accountLockoutSummaryItems[entry4740.AccountName].Append(entry4740);
                        }
                        break;
                    case 4767:
                        SecurityEntry4767 entry4767 = new SecurityEntry4767(entry);
                        if (!IncludeUser(userHash, entry4767.AccountName))
                        {
                            return false;
                        }
                        else if (!accountLockoutSummaryItems.ContainsKey(entry4767.AccountName))
                        {
                            accountLockoutSummaryItems.Add(entry4767.AccountName, new AccountLockoutEntry(entry4767));
                        }
                        else
                        {
                            accountLockoutSummaryItems[entry4767.AccountName].Append(entry4767);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, StringExtensions.AppendKvps(string.Empty, new Dictionary<string, object>
                {
                    { Resources.EVENT_ID, entry.Id },
                    { Resources.ERROR, ex.Message }
                }));
                return false;
            }
            return true;
        }

        protected override void Complete(SResultModel srm)
        {
            List<AccountLockoutEntry> lockedOutUsers;

            // ShowAll keeps every account seen; otherwise only rows whose LockedOut flag is set
            // are kept.
            if (TypeModel.ShowAll)
            {
                // The pairs are only used for ordering: rows sort by display host, then by
                // account, and only the row is kept.
                lockedOutUsers = instanceEntries.Values.SelectMany(i => i.Values, (i, n) => new { i, n })
                    .OrderBy(a => a.n.Entry.DisplayHost)
                    .ThenBy(a => a.n.Account)
                    .Select(a => a.n).ToList();
            }
            else
            {
                lockedOutUsers = instanceEntries.Values.SelectMany(i => i.Values, (i, n) => new { i, n })
                    .Where(a => a.n.LockedOut).OrderBy(a => a.n.Entry.DisplayHost)
                    .ThenBy(a => a.n.Account)
                    .Select(a => a.n).ToList();
            }

            // Without a table content model, no table is added, but the report is still marked OK.
            TableReportContentModel reportContentModel = ad.BaseContent as TableReportContentModel;
            if (reportContentModel != null)
            {
                reportContentModel.DataTables.Add(AccountLockoutEntry.ToDataTable(TypeModel, lockedOutUsers));
            }

            ad.Level = Level.OK;
            ad.Message = $"{Resources.REPORT_COMPLETED}  {srm.Message}";
        }

        public override ActionData CreateCompleteActionData(SResultModel result)
        {
            return ad;
        }

        /// <summary>
        /// Returns true when no host was registered or every host's dictionary is empty; a host
        /// opened by Initialize(repLog) whose entries were all filtered out does not count as
        /// content.
        /// </summary>
        protected override bool IsEmpty()
        {
            if (instanceEntries == null || instanceEntries.Count == 0)
            {
                return true;
            }
            foreach (KeyValuePair<string, Dictionary<string, AccountLockoutEntry>> ins in instanceEntries)
            {
                if (ins.Value.Count > 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
