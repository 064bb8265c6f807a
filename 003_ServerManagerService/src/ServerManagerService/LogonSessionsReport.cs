/*
 * Builds a logon-session report by pairing 4624 logon events with 4634 or 4647 logoff events that
 * share a logon ID. ProcessEntry accepts only those three IDs; the accepted entries of each
 * repository are then handed to Complete(repLog, entries), which matches them in two passes and
 * appends the sessions to the report-wide list. Initialize(repLog) resets the per-repository state
 * before each repository, and Complete(srm) sorts all gathered sessions and writes one table.
 */
namespace ServerManagerService
{
    using ServerManagerLibrary;
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using XPlatformShared;
    using ServerManagerWindowsLibrary.LogRepository;
    using System.Dynamic;

    public class LogonSessionsReport : BaseSecurityEventLogReport<LogonSessionsReportModel>
    {
        private readonly int[] EVENT_IDS = new int[] { 4624, 4634, 4647 };

        /// <summary>
        /// Shared by every repository in the run, so a user decision made once is reused for later
        /// hosts.
        /// </summary>
        private Dictionary<string, bool> userHash;

        #region Result Vars

        /// <summary>
        /// Report-wide sessions gathered from all repositories; Complete(srm) sorts this list and
        /// writes it out.
        /// </summary>
        private List<LogonSessionEntry> entries;

        #endregion

        #region Instance Vars

        /// <summary>
        /// Sessions for the current repository only, moved into entries at the end of
        /// Complete(repLog, entries).
        /// </summary>
        private List<LogonSessionEntry> instanceEntries;
        /// <summary>
        /// Open logons keyed by lower-cased logon ID, so IDs that differ only in case still match
        /// their logoff.
        /// </summary>
        private Dictionary<string, BaseSecurityEntry> instanceLogonSessions;

        #endregion

        public LogonSessionsReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger) { }

        protected override void Initialize()
        {
            base.Initialize();

            this.EventIds = new HashSet<int>(EVENT_IDS);

            userHash = new Dictionary<string, bool>();
            entries = new List<LogonSessionEntry>();
        }

        /// <summary>
        /// Runs per repository log and starts empty collections, so a logon from one repository is
        /// never paired with a logoff from another.
        /// </summary>
        protected override void Initialize(IRepositoryLog<CBEventLogEntry> repLog)
        {
            instanceEntries = new List<LogonSessionEntry>();
            instanceLogonSessions = new Dictionary<string, BaseSecurityEntry>();
        }

        protected override bool ProcessEntry(HostModel hostmodel, CBEventLogEntry entry)
        {
            try
            {
                // Returns true only for the three session IDs; any other ID yields false.
                switch (entry.EventId)
                {
                    case 4624:
                    case 4634:
                    case 4647:
                        return true;
                }
            }
            catch (Exception exc)
            {
                Log(Level.ERROR, "".AppendKvps(new Dictionary<string, object>()
                {                                                         
                { Resources.EVENT_ID, entry.Id },
                { Resources.ERROR, exc.Message }                      
                }));
            }
            return false;
        }

        protected override void Complete(IRepositoryLog<CBEventLogEntry> repLog, List<CBEventLogEntry> entries)
        {
            string logonId =  null;

            #region Logon Instances
            
            // The first pass collects every logon before any logoff is read, so a logoff that
            // comes before its logon in the list still pairs.
            foreach (CBEventLogEntry entry in entries)
            {
                ThrowIfCancellationRequested();

                if (entry.EventId == 4624)
                {
                    SecurityEntry4624 entry4624 = new SecurityEntry4624(entry);
                    if (TypeModel.LogonTypesModel.IsLogonTypeMatch(entry4624.LogonType))
                    {
                        logonId = entry4624.LogonId.ToLower();
                        // The first 4624 for a logon ID wins and later ones with that ID are
                        // ignored; users rejected by IncludeUser and logon types outside the
                        // filter never enter the map.
                        if (!instanceLogonSessions.ContainsKey(logonId) && IncludeUser(userHash, entry4624.AccountName))
                        {
                            instanceLogonSessions.Add(logonId, entry4624);
                        }
                    }
                }
            }

            #endregion

            #region Logon/Logoff Pairs

            foreach (CBEventLogEntry entry in entries)
            {
                ThrowIfCancellationRequested();

                switch (entry.EventId)
                {
                    case 4634:

                        SecurityEntry4634 entry4634 = new SecurityEntry4634(entry);

                        logonId = entry4634.LogonId.ToLower();
                        if (instanceLogonSessions.ContainsKey(logonId))
                        {
                            if (instanceLogonSessions[logonId] is SecurityEntry4624 entry4624)
                            {
                                LogonSessionEntry lse = new LogonSessionEntry(entry4624, entry4634.Entry);
                                if (IsDurationValid(lse)) instanceEntries.Add(lse);
                                // The session is removed even when the duration filter dropped it,
                                // so a second logoff with the same ID finds nothing to pair with.
                                instanceLogonSessions.Remove(logonId);
                            }
                        }
                        break;

                    case 4647:

                        SecurityEntry4647 entry4647 = new SecurityEntry4647(entry);

                        logonId = entry4647.LogonId.ToLower();
                        if (instanceLogonSessions.ContainsKey(logonId))
                        {
                            if (instanceLogonSessions[logonId] is SecurityEntry4624 entry4624)
                            {
                                LogonSessionEntry lse = new LogonSessionEntry(entry4624, entry4647.Entry);
                                if (IsDurationValid(lse)) instanceEntries.Add(lse);
                                instanceLogonSessions.Remove(logonId);
                            }
                        }
                        break;
                }
            }

            // Logons left without any logoff become sessions built from the logon alone.
            foreach (BaseSecurityEntry bse in instanceLogonSessions.Values)
            {
                if (bse is SecurityEntry4624 entry4624) instanceEntries.Add(new LogonSessionEntry(entry4624));
            }

            #endregion
        
            #region Only Show Latest

            // For each user and logon type only the newest session is kept, with Count set to the
            // size of that group; e.g. three interactive and one network session for one user give
            // two rows with counts 3 and 1.
            if (TypeModel.OnlyShowLatest)
            {
                foreach (string user in instanceEntries.Select(i => i.UserName).Distinct())
                {
                    // User names are compared case-insensitively within each group.
                    foreach (int logonType in instanceEntries.Where(i => string.Compare(i.UserName, user, true) == 0).OrderByDescending(i => i.LogonDT).Select(i => i.LogonType).Distinct())
                    {
                        LogonSessionEntry entry = instanceEntries.Where(i => string.Compare(i.UserName, user, true) == 0 && i.LogonType == logonType).OrderByDescending(i => i.LogonDT).First();
                        entry.Count = instanceEntries.Where(i => string.Compare(i.UserName, user, true) == 0 && i.LogonType == logonType).Count();
                        this.entries.Add(entry);
                    }
                }
            }
            else
            {
                this.entries.AddRange(instanceEntries);
            }

            #endregion
        }

        /// <summary>
        /// A session passes when the filter is off, its Duration is null or the unit is not one of
        /// the four cases. Otherwise the duration in that unit must reach DurationFilterPeriod:
        /// with MINUTE and period 5, a 4m30s session gives TotalMinutes 4.5 and is dropped, while
        /// exactly 5 minutes is kept.
        /// </summary>
        private bool IsDurationValid(LogonSessionEntry i)
        {
            if (TypeModel.DurationFilterEnabled && i.Duration != null)
            {
                switch (TypeModel.DurationFilterPeriodUnits)
                {
                    case ThrottlePeriodTypes.SECOND:
                        if (i.Duration.Value.TotalSeconds < TypeModel.DurationFilterPeriod) return false;
                        break;

                    case ThrottlePeriodTypes.MINUTE:
                        if (i.Duration.Value.TotalMinutes < TypeModel.DurationFilterPeriod) return false;
                        break;

                    case ThrottlePeriodTypes.HOUR:
                        if (i.Duration.Value.TotalHours < TypeModel.DurationFilterPeriod) return false;
                        break;

                    case ThrottlePeriodTypes.DAY:
                        if (i.Duration.Value.TotalDays < TypeModel.DurationFilterPeriod) return false;
                        break;
                }
            }
            return true;
        }

        protected override void Complete(SResultModel srm)
        {
            // Sorted by user name, then by newest logon first within each user.
            this.entries = this.entries.OrderBy(i => i.UserName).ThenByDescending(i => i.LogonDT).ToList();

            #region Result

            if (this.ad.BaseContent is TableReportContentModel content)
            {
                content.DataTables.Add(LogonSessionEntry.ToDataTable(TypeModel, entries));
            }

            this.ad.Level = Level.DEBUG;
            this.ad.Message = Resources.REPORT_COMPLETED + "  " + srm.Message;

            #endregion
        }

        public override ActionData CreateCompleteActionData(SResultModel result) => ad;

        /// <summary>
        /// Only the report-wide list is checked, because each repository's sessions have already
        /// been moved into it.
        /// </summary>
        protected override bool IsEmpty() => entries == null || entries.Count == 0;
    }
}
