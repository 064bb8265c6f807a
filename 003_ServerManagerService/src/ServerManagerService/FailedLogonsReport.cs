/*
 * Builds a failed-logon security report from failure-audit events 4625, 4768, 4771 and 4776, with
 * an optional combined summary table. Initialize reads the type model to decide which event IDs to
 * request and which lists and dictionaries exist; later code treats a null list or dictionary as
 * that section being switched off. ProcessEntry filters each entry by user and files it either
 * straight into a list or, when counting is on, into a dictionary keyed by the entry itself.
 * Complete then copies every dictionary into its list and adds one data table per selected section
 * to the action data's table content.
 */
namespace ServerManagerService
{
    using ServerManagerLibrary;
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using XPlatformShared;

    /// <summary>
    /// Each detail section keeps raw entries in a public list plus a dictionary that exists only
    /// when ShowCount is set; IsEmpty must check both because counted entries sit in the
    /// dictionaries until Complete runs.
    /// </summary>
    public class FailedLogonsReport : BaseSecurityEventLogReport<FailedLogonsReportModel>
    {
        #region Data

        /// <summary>
        /// Null unless the Summary option is on; ProcessEntry uses this null check to decide
        /// whether to build summary rows at all.
        /// </summary>
        public List<FailedLogonSummaryEntry> Summary = null;
        /// <summary>
        /// Created only when Summary and ShowCount are both on; entries that compare equal share
        /// one key, and Complete copies the stored values into Summary.
        /// </summary>
        private Dictionary<FailedLogonSummaryEntry, FailedLogonSummaryEntry> summaryHash;
    
        /// <summary>
        /// Also created when only the summary is wanted, so 4625 events are collected for the
        /// summary even if their own table is not shown.
        /// </summary>
        public List<CBEventLogEntry> Logon4625 = null;
        private Dictionary<SecurityEntry4625, SecurityEntry4625> detailHash4625;
    
        public List<CBEventLogEntry> Logon4768 = null;
        private Dictionary<SecurityEntry4768, SecurityEntry4768> detailHash4768;
    
        public List<CBEventLogEntry> Logon4771 = null;
        private Dictionary<SecurityEntry4771, SecurityEntry4771> detailHash4771;
    
        public List<CBEventLogEntry> Logon4776 = null;
        private Dictionary<SecurityEntry4776, SecurityEntry4776> detailHash4776;
    
        /// <summary>
        /// Passed to every IncludeUser call as the per-report user cache; Initialize replaces it
        /// with a fresh dictionary on each run.
        /// </summary>
        private Dictionary<string, bool> userHash = new Dictionary<string, bool>();

        #endregion

        public FailedLogonsReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger) { }

        protected override void Initialize()
        {
            base.Initialize();

            // Only failure-audit records are requested.
            EventLogEntryType = EvriVio.EventLogEntryType.FAILURE_AUDIT;
            this.EventIds = new HashSet<int>();
            if (TypeModel.Logon4625) EventIds.Add(4625);
            if (TypeModel.Logon4768) EventIds.Add(4768);
            if (TypeModel.Logon4771) EventIds.Add(4771);
            if (TypeModel.Logon4776) EventIds.Add(4776);
            // When a summary is wanted but neither 4625 nor 4768 is selected, both IDs are added
            // so the summary has data; for example Summary plus only Logon4771 requests 4771, 4625
            // and 4768. If either of the two is already selected, the other is not added here.
            if (TypeModel.Summary && !TypeModel.Logon4625 && !TypeModel.Logon4768)
            {
                if (!EventIds.Contains(4625)) EventIds.Add(4625);
                if (!EventIds.Contains(4768)) EventIds.Add(4768);
            }
            // Reset here so user decisions from a previous run are not reused.
            this.userHash = new Dictionary<string, bool>();
            if (TypeModel.Summary)
            {
                this.Summary = new List<FailedLogonSummaryEntry>();
                if (TypeModel.ShowCount) this.summaryHash = new Dictionary<FailedLogonSummaryEntry, FailedLogonSummaryEntry>();
            }
            // The 4625 and 4768 detail lists exist whenever the summary is on, matching the extra
            // IDs requested above.
            if (TypeModel.Summary || TypeModel.Logon4625)
            {
                Logon4625 = new List<CBEventLogEntry>();
                if (TypeModel.ShowCount) this.detailHash4625 = new Dictionary<SecurityEntry4625, SecurityEntry4625>();
            }
            if (TypeModel.Summary || TypeModel.Logon4768)
            {
                Logon4768 = new List<CBEventLogEntry>();
                if (TypeModel.ShowCount) this.detailHash4768 = new Dictionary<SecurityEntry4768, SecurityEntry4768>();
            }
            if (TypeModel.Logon4771)
            {
                Logon4771 = new List<CBEventLogEntry>();
                if (TypeModel.ShowCount) this.detailHash4771 = new Dictionary<SecurityEntry4771, SecurityEntry4771>();
            }
            if (TypeModel.Logon4776)
            {
                Logon4776 = new List<CBEventLogEntry>();
                if (TypeModel.ShowCount) this.detailHash4776 = new Dictionary<SecurityEntry4776, SecurityEntry4776>();
            }
        }

        protected override bool ProcessEntry(HostModel hostmodel, CBEventLogEntry entry)
        {
            try
            {
                #region Summary Items

                // Summary rows are built for any of the four IDs, but 4771 and 4776 only arrive
                // when their own options requested them.
                if (Summary != null)
                {
                    FailedLogonSummaryEntry summaryEntry = null;
                    switch (entry.EventId)
                    {
                        case 4625:
                            summaryEntry = new FailedLogonSummaryEntry(new SecurityEntry4625(entry));
                            break;
                        case 4768:
                            summaryEntry = new FailedLogonSummaryEntry(new SecurityEntry4768(entry));
                            break;
                        case 4771:
                            summaryEntry = new FailedLogonSummaryEntry(new SecurityEntry4771(entry));
                            break;
                        case 4776:
                            summaryEntry = new FailedLogonSummaryEntry(new SecurityEntry4776(entry));
                            break;
                    }
                    if (summaryEntry != null)
                    {
                        // A user rejected here returns false at once, so the detail block below
                        // never sees the entry either.
                        if (!IncludeUser(userHash, summaryEntry.UserName)) return false;
                        // With counting on, equal summary rows merge into one dictionary slot and
                        // true is passed as the flag; without counting every row is appended.
                        if (summaryHash != null) ProccessEntry(summaryHash, summaryEntry, true);
                        else Summary.Add(summaryEntry);
                    }
                }

                #endregion

                #region Detail Items

                // Each detail case parses the entry into its typed wrapper to read the account
                // name; without counting the raw entry is stored, with counting the wrapper goes
                // into the dictionary.
                switch (entry.EventId)
                {
                    case 4625:
                        if (Logon4625 != null)
                        {
                            SecurityEntry4625 item = new SecurityEntry4625(entry);
                            if (!IncludeUser(userHash, item.AccountName)) return false;
                            // The flag is true only when no summary is being built, so detail
                            // counting is called differently when a summary is also present.
                            if (this.detailHash4625 != null) this.ProccessEntry(this.detailHash4625, item, Summary == null);
                            else Logon4625.Add(entry);
                        }
                        break;

                    case 4768:
                        if (Logon4768 != null)
                        {
                            SecurityEntry4768 item = new SecurityEntry4768(entry);
                            if (!IncludeUser(userHash, item.AccountName)) return false;
                            if (this.detailHash4768 != null) this.ProccessEntry(this.detailHash4768, item, Summary == null);
                            else Logon4768.Add(entry);
                        }
                        break;

                    case 4771:
                        if (Logon4771 != null)
                        {
                            SecurityEntry4771 item = new SecurityEntry4771(entry);
                            if (!IncludeUser(userHash, item.AccountName)) return false;
                            if (this.detailHash4771 != null) this.ProccessEntry(this.detailHash4771, item, Summary == null);
                            else Logon4771.Add(entry);
                        }
                        break;

                    case 4776:
                        if (Logon4776 != null)
                        {
                            SecurityEntry4776 item = new SecurityEntry4776(entry);
                            // For 4776 records the user filter reads LogonAccount rather than
                            // AccountName.
                            if (!IncludeUser(userHash, item.LogonAccount)) return false;
                            if (this.detailHash4776 != null) this.ProccessEntry(this.detailHash4776, item, Summary == null);
                            else Logon4776.Add(entry);
                        }
                        break;
                }

                #endregion
            }
            catch (Exception exc)
            {
                // A failure while parsing is logged with the entry Id and the exception message,
                // and only that entry is rejected; the report goes on.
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
            #region Summary

            // Counted entries live only in the dictionaries until now; copying the values into the
            // lists makes the lists the single source for the tables.
            if (summaryHash != null)
            {
                foreach (KeyValuePair<FailedLogonSummaryEntry, FailedLogonSummaryEntry> kvp in summaryHash)
                {
                    Summary.Add(kvp.Value);
                }
            }

            #endregion

            #region 4625 Detail

            if (this.detailHash4625 != null)
            {
                foreach (KeyValuePair<SecurityEntry4625, SecurityEntry4625> kvp in detailHash4625)
                {
                    // The detail lists hold raw CBEventLogEntry objects, so each wrapper's Entry
                    // is taken back out.
                    Logon4625.Add(kvp.Value.Entry);
                }
            }

            #endregion

            #region 4768 Detail

            if (this.detailHash4768 != null)
            {
                foreach (KeyValuePair<SecurityEntry4768, SecurityEntry4768> kvp in detailHash4768)
                {
                    Logon4768.Add(kvp.Value.Entry);
                }
            }

            #endregion

            #region 4771 Detail

            if (this.detailHash4771 != null)
            {
                foreach (KeyValuePair<SecurityEntry4771, SecurityEntry4771> kvp in detailHash4771)
                {
                    Logon4771.Add(kvp.Value.Entry);
                }
            }

            #endregion

            #region 4776 Detail

            if (this.detailHash4776 != null)
            {
                foreach (KeyValuePair<SecurityEntry4776, SecurityEntry4776> kvp in detailHash4776)
                {
                    Logon4776.Add(kvp.Value.Entry);
                }
            }

            #endregion

            #region Result

            // Tables are added only when the action data carries table content, in the order
            // summary, 4625, 4768, 4771, 4776.
            if (this.ad.BaseContent is TableReportContentModel content)
            {
                if (TypeModel.Summary) content.DataTables.Add(FailedLogonSummaryEntryViewModel.ToDataTable(TypeModel, Summary));
                // The 4625 and 4768 lists that were filled only for the summary produce no table
                // of their own unless their option is set.
                if (TypeModel.Logon4625) content.DataTables.Add(SecurityEntry4625ViewModel.ToDataTable(TypeModel, Logon4625));
                if (TypeModel.Logon4768) content.DataTables.Add(SecurityEntry4768ViewModel.ToDataTable(TypeModel, Logon4768));
                if (TypeModel.Logon4771) content.DataTables.Add(SecurityEntry4771ViewModel.ToDataTable(TypeModel, Logon4771));
                if (TypeModel.Logon4776) content.DataTables.Add(SecurityEntry4776ViewModel.ToDataTable(TypeModel, Logon4776));
            }

            this.ad.Level = Level.DEBUG;
            this.ad.Message = Resources.REPORT_COMPLETED + "  " + srm.Message;

            #endregion
        }

        /// <summary>
        /// Returns the same action data that Complete filled; the result argument is not used.
        /// </summary>
        public override ActionData CreateCompleteActionData(SResultModel result) => ad;
    
        /// <summary>
        /// Dictionaries are checked first because, before Complete runs, counted entries exist only
        /// there; after Complete they are in both places.
        /// </summary>
        protected override bool IsEmpty()
        {
            if (summaryHash != null && summaryHash.Count > 0) return false;
            if (detailHash4625 != null && detailHash4625.Count > 0) return false;
            if (detailHash4771 != null && detailHash4771.Count > 0) return false;
            if (detailHash4776 != null && detailHash4776.Count > 0) return false;
            if (detailHash4768 != null && detailHash4768.Count > 0) return false;

            if (Summary != null && Summary.Count > 0) return false;
            if (Logon4625 != null && Logon4625.Count > 0) return false;
            if (Logon4771 != null && Logon4771.Count > 0) return false;
            if (Logon4776 != null && Logon4776.Count > 0) return false;
            if (Logon4768 != null && Logon4768.Count > 0) return false;

            return true;
        }
    }
}
