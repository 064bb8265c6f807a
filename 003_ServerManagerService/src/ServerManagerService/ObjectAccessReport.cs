/*
 * Builds an object-access report from events 4656 and 4663, filtered by user. With ShowCount on,
 * AddEntry merges each new row into an equivalent existing row; otherwise every event becomes its
 * own row. Complete writes the list as one table to the action data.
 */
namespace ServerManagerService
{
    using ServerManagerLibrary;
    using System;
    using System.Collections.Generic;
    using XPlatformShared;

    public class ObjectAccessReport : BaseSecurityEventLogReport<ObjectAccessReportModel>
    {
        private readonly int[] EVENT_IDS = new int[] { 4663, 4656 };
        private List<ObjectAccessEntry> entries;
        private Dictionary<string, bool> userHash;

        public ObjectAccessReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger) { }

        protected override void Initialize()
        {
            base.Initialize();

            this.EventIds = new HashSet<int>(EVENT_IDS);

            this.entries = new List<ObjectAccessEntry>();
            this.userHash = new Dictionary<string, bool>();
        }

        protected override bool ProcessEntry(HostModel hostmodel, CBEventLogEntry entry)
        {
            try
            {
                ObjectAccessEntry oae = null;

                switch (entry.EventId)
                {
                    // Both IDs become the same ObjectAccessEntry type, so they share one table.
                    case 4656: oae = new ObjectAccessEntry(new SecurityEntry4656(entry)); break;
                    case 4663: oae = new ObjectAccessEntry(new SecurityEntry4663(entry)); break;
                }

                if (oae == null) return false;
                // The cache shared by IncludeUser persists for the whole run.
                if (!IncludeUser(userHash, oae.UserName)) return false;
                if (TypeModel.ShowCount) AddEntry(oae);
                else entries.Add(oae);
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
                content.DataTables.Add(ObjectAccessEntry.ToDataTable(TypeModel, entries));
            }

            this.ad.Level = Level.DEBUG;
            this.ad.Message = Resources.REPORT_COMPLETED + "  " + srm.Message;

            #endregion
        }

        /// <summary>
        /// Merges sourceEntry into the first existing row that IsEquivalent matches, or appends it
        /// when none matches; each call scans the whole list, so cost grows with the number of
        /// distinct rows.
        /// </summary>
        private void AddEntry(ObjectAccessEntry sourceEntry)
        {
            if (entries.Count == 0)
            {
                entries.Add(sourceEntry);
                return;
            }
            if (!TypeModel.ShowCount)
            {
                entries.Add(sourceEntry);
                return;
            }
            foreach (ObjectAccessEntry entry in entries)
            {
                if (entry.IsEquivalent(sourceEntry))
                {
                    // The existing row absorbs the new one, so the first occurrence stays in the
                    // list and the incoming object is not added.
                    entry.AddEntry(sourceEntry);
                    return;
                }
            }
            entries.Add(sourceEntry);
        }

        public override ActionData CreateCompleteActionData(SResultModel result) => ad;

        /// <summary>
        /// Empty when no 4656 or 4663 entry passed the user filter.
        /// </summary>
        protected override bool IsEmpty() => entries == null || entries.Count == 0;
    }
}
