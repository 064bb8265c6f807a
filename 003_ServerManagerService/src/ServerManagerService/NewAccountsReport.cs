/*
 * Builds a report of newly created accounts from event 4720 records, filtered by user.
 * ProcessEntry wraps each 4720 entry, checks NewAccountName against the user filter and appends
 * the row; Complete adds the whole list as one table to the action data.
 */
namespace ServerManagerService
{
    using ServerManagerLibrary;
    using System;
    using System.Collections.Generic;
    using XPlatformShared;

    public class NewAccountsReport : BaseSecurityEventLogReport<NewAccountsReportModel>
    {
        private readonly int[] EVENT_IDS = new int[] { 4720 };
        private Dictionary<string, bool> userHash;
        private List<NewAccountEntry> entries;

        public NewAccountsReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger) { }

        protected override void Initialize()
        {
            base.Initialize();

            this.EventIds = new HashSet<int>(EVENT_IDS);

            this.entries = new List<NewAccountEntry>();
            this.userHash = new Dictionary<string, bool>();
        }
       
        protected override bool ProcessEntry(HostModel hostmodel, CBEventLogEntry entry)
        {
            try
            {
                // Any other event ID leaves this null, and the entry is rejected below.
                NewAccountEntry ae = null;

                if (entry.EventId == 4720)
                {
                    ae = new NewAccountEntry(new SecurityEntry4720(entry));
                }

                if (ae == null) return false;
                // The user filter is applied to NewAccountName.
                if (!IncludeUser(userHash, ae.NewAccountName)) return false;
                entries.Add(ae);
            }
            catch (Exception exc)
            {
                // A failure while parsing is logged with the entry Id and message, and only that
                // entry is rejected.
                Log(Level.ERROR, "".AppendKvps(new Dictionary<string, object>()
                {                                                         
                { Resources.EVENT_ID, entry.Id },
                { Resources.ERROR, exc.Message }                      
                }));
                return false;
            }
            return true;
        }

        protected override void Complete(SResultModel srm)
        {
            #region Result

            if (this.ad.BaseContent is TableReportContentModel content)
            {
                // The table is added only when the action data carries table content.
                content.DataTables.Add(NewAccountEntry.ToDataTable(TypeModel, entries));
            }

            this.ad.Level = Level.DEBUG;
            this.ad.Message = Resources.REPORT_COMPLETED + "  " + srm.Message;

            #endregion
        }

        public override ActionData CreateCompleteActionData(SResultModel result) => ad;

        /// <summary>
        /// Empty when no 4720 entry survived the user filter.
        /// </summary>
        protected override bool IsEmpty() => entries == null || entries.Count == 0;
    }
}
