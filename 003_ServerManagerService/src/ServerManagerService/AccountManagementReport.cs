/*
 * Collects account-related Security log events into a flat list of rows and publishes them as one
 * table. Initialize sets the event-ID filter and fresh per-run state. ProcessEntry handles one log
 * entry at a time: it parses known IDs into a common row type, applies the user filter and appends
 * the row. Complete turns the list into a DataTable on the shared action data ad, which
 * CreateCompleteActionData then returns.
 */
using System;
using System.Collections.Generic;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    public class AccountManagementReport : BaseSecurityEventLogReport<AccountManagementReportModel>
    {
        #region Constants

        /// <summary>
        /// The IDs here become the EventIds filter and must stay in step with the switch cases in
        /// ProcessEntry: an ID listed here without a case leaves the row null, and the entry is
        /// dropped.
        /// </summary>
        private readonly int[] EVENT_IDS = { 4720, 4722, 4723, 4724, 4725, 4726, 4738, 4740, 4765, 4766, 4767, 4780, 4781, 4794, 5376, 5377 };

        #endregion

        #region Members

        /// <summary>
        /// Accepted rows in the order ProcessEntry received them; Complete turns this list into the
        /// report table.
        /// </summary>
        List<AccountManagementEntry> entries;
        /// <summary>
        /// Passed to IncludeUser with every user name, and it lives for the whole run.
        /// </summary>
        Dictionary<string, bool> userHash;

        #endregion

        public AccountManagementReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger)
        {
        }

        protected override void Initialize()
        {
            // base.Initialize creates the action data ad and the include/exclude user filters,
            // which Complete and IncludeUser rely on.
            base.Initialize();
            // The base class copies this set onto each repository log in Process and tests it in
            // IsTargetEntry.
            EventIds = new HashSet<int>(EVENT_IDS);
            entries = new List<AccountManagementEntry>();
            userHash = new Dictionary<string, bool>();
        }

        /// <summary>
        /// Returns true only when a row was added; an unhandled ID, a filtered-out user or an
        /// exception returns false.
        /// </summary>
        protected override bool ProcessEntry(HostModel hostmodel, CBEventLogEntry entry)
        {
            try
            {
                AccountManagementEntry accountManagementEntry = null;

                // Each case parses the raw entry with its event-specific SecurityEntry type, then
                // wraps it in AccountManagementEntry so that all rows share one shape.
                switch (entry.EventId)
                {
                    case 4720:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4720(entry));
                        break;
                    case 4722:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4722(entry));
                        break;
                    case 4723:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4723(entry));
                        break;
                    case 4724:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4724(entry));
                        break;
                    case 4725:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4725(entry));
                        break;
                    case 4726:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4726(entry));
                        break;
                    case 4738:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4738(entry));
                        break;
                    case 4740:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4740(entry));
                        break;
                    case 4765:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4765(entry));
                        break;
                    case 4766:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4766(entry));
                        break;
                    case 4767:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4767(entry));
                        break;
                    case 4780:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4780(entry));
                        break;
                    case 4781:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4781(entry));
                        break;
                    case 4794:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry4794(entry));
                        break;
                    case 5376:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry5376(entry));
                        break;
                    case 5377:
                        accountManagementEntry = new AccountManagementEntry(new SecurityEntry5377(entry));
                        break;
                }

                if (accountManagementEntry == null)
                {
                    return false;
                }

                // The user check comes after parsing because the user name is read from the
                // event-specific fields.
                if (!IncludeUser(userHash, accountManagementEntry.UserName))
                {
                    return false;
                }

                entries.Add(accountManagementEntry);
            }
            catch (Exception ex)
            {
                // A failing entry is logged by its record Id with the exception message, then
                // skipped, so one bad record does not stop the run.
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
            // If the content is not a table model, no table is added, but the report is still
            // marked OK below.
            TableReportContentModel reportContentModel = ad.BaseContent as TableReportContentModel;

            if (reportContentModel != null)
            {
                reportContentModel.DataTables.Add(AccountManagementEntry.ToDataTable(TypeModel, entries));
            }

            ad.Level = Level.OK;
            ad.Message = $"{Resources.REPORT_COMPLETED}  {srm.Message}";
        }

        /// <summary>
        /// Hands back the same ad instance that Complete filled in rather than building a new one.
        /// </summary>
        public override ActionData CreateCompleteActionData(SResultModel result)
        {
            return ad;
        }

        protected override bool IsEmpty()
        {
            // The null test covers a call made before Initialize has created the list.
            return entries == null || entries.Count == 0;
        }
    }
}
