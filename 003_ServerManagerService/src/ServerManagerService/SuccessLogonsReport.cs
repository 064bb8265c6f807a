/*
 * Builds a report of success-audit security entries for up to four event IDs. Flags on TypeModel
 * choose an optional summary table and optional per-ID detail tables. Initialize reads those flags
 * to pick the event IDs and to create only the needed lists. When ShowCount is set, it also
 * creates dictionaries keyed by the parsed entries. ProcessEntry filters each event by logon type
 * and by IncludeUser, then stores it either in a list or, through ProccessEntry, in a dictionary.
 * Complete folds the dictionaries into the lists and adds one table per enabled section to the
 * shared action data ad; a null collection means that section is off.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using XPlatformShared;
using XPlatformShared.Data;
using EvriVio;
using System.Xml.Serialization;

namespace ServerManagerService
{
    public class SuccessLogonsReport : BaseSecurityEventLogReport<SuccessLogonsReportModel>
    {
        /// <summary>
        /// Passed to IncludeUser on every user check and recreated on each Initialize.
        /// </summary>
        private Dictionary<string, bool> userHash;

        /// <summary>
        /// Holds the summary rows. It is null when TypeModel.Summary is off, and ProcessEntry uses
        /// that null as its summary switch.
        /// </summary>
        private List<SuccessLogonSummaryEntry> Summary;
        /// <summary>
        /// Raw entries per event ID for the detail tables, each null when its flag is off. With
        /// ShowCount set they stay empty until Complete copies the dictionary values in.
        /// </summary>
        private List<CBEventLogEntry> Logon4624;
        private List<CBEventLogEntry> Logon4768;

        private List<CBEventLogEntry> Logon4634;
        private List<CBEventLogEntry> Logon4647;


        /// <summary>
        /// Created only with ShowCount. Each is keyed by the entry itself, so entries that compare
        /// equal share one key, and Complete emits one row per key.
        /// </summary>
        private Dictionary<SuccessLogonSummaryEntry, SuccessLogonSummaryEntry> summaryHash;
        private Dictionary<SecurityEntry4624, SecurityEntry4624> detailHash4624;
        private Dictionary<SecurityEntry4768, SecurityEntry4768> detailHash4768;
        private Dictionary<SecurityEntry4634, SecurityEntry4634> detailHash4634;
        private Dictionary<SecurityEntry4647, SecurityEntry4647> detailHash4647;

        
        
        public SuccessLogonsReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) :
            base(reportModel, startDateTime, logger)
        {
        

        }

        #region Runnable               

        protected override void Initialize()
        {
            base.Initialize();

            // Sets the entry-type filter to success audits before the event IDs are chosen.
            EventLogEntryType = EvriVio.EventLogEntryType.SUCCESSAUDIT;


            EventIds = new HashSet<int>();


            if (TypeModel.Logon4624)
                EventIds.Add(4624);

            if (TypeModel.Logon4768)
                EventIds.Add(4768);

            if (TypeModel.Logon4634)
                EventIds.Add(4634);

            if (TypeModel.Logon4647)
                EventIds.Add(4647);

            // The summary is built only from 4624 and 4768 events, so if neither detail flag
            // brings them in, both are added. If only one detail flag is on, the summary uses that
            // ID alone: Summary with only Logon4768 reads just 4768 events.
            if (TypeModel.Summary)
            {
                if(!TypeModel.Logon4624 && !TypeModel.Logon4768)
                {
                    if (!EventIds.Contains(4624))
                        EventIds.Add(4624);

                    if (!EventIds.Contains(4768))
                        EventIds.Add(4768);
                }
            }


            userHash = new Dictionary<string, bool>();

            // Collections are created only for enabled sections, and the null checks in
            // ProcessEntry, Complete and IsEmpty rely on this.
            if (TypeModel.Summary)
            {
                Summary = new List<SuccessLogonSummaryEntry>();

                if(TypeModel.ShowCount)
                    summaryHash = new Dictionary<SuccessLogonSummaryEntry, SuccessLogonSummaryEntry>();
            }

            if (TypeModel.Logon4624)
            {
                Logon4624 = new List<CBEventLogEntry>();

                if (TypeModel.ShowCount)
                    detailHash4624 = new Dictionary<SecurityEntry4624, SecurityEntry4624>();

            }

            if (TypeModel.Logon4634)
            {
                Logon4634 = new List<CBEventLogEntry>();

                if (TypeModel.ShowCount)
                    detailHash4634 = new Dictionary<SecurityEntry4634, SecurityEntry4634>();

            }

            if (TypeModel.Logon4647)
            {
                Logon4647 = new List<CBEventLogEntry>();

                if (TypeModel.ShowCount)
                    detailHash4647 = new Dictionary<SecurityEntry4647, SecurityEntry4647>();

            }

            if(TypeModel.Logon4768)
            {
                Logon4768 = new List<CBEventLogEntry>();

                if (TypeModel.ShowCount)
                    detailHash4768 = new Dictionary<SecurityEntry4768, SecurityEntry4768>();
            }

        }



        /// <summary>
        /// Handles one event in two passes: first the summary for 4624 and 4768, then the detail
        /// list for its ID. A user rejected in the summary pass returns false before the detail
        /// pass runs. Exceptions are logged at ERROR with the event Id, and the method still
        /// returns true.
        /// </summary>
        protected override bool ProcessEntry(HostModel hostmodel, CBEventLogEntry entry)
        {
            try
            {
                if (Summary != null)
                {
                    SuccessLogonSummaryEntry sle = null;

                    switch (entry.EventId)
                    {

                        case 4624:
                            var securityEntry4624 = new SecurityEntry4624(entry);

                            // A 4624 event whose logon type does not match adds no summary row but
                            // still reaches the detail pass, where the same check returns false.
                            if(TypeModel.LogonTypesModel.IsLogonTypeMatch(securityEntry4624.LogonType))
                                sle = new SuccessLogonSummaryEntry(securityEntry4624);

                            break;

                        case 4768:
                            sle = new SuccessLogonSummaryEntry(new SecurityEntry4768(entry));
                            break;

                    }

                    if(sle != null)
                    {

                        // A rejected user ends processing of this event here, so no detail row is
                        // added either.
                        if (!IncludeUser(userHash, sle.UserName))
                            return false;

                        // Summary rows go through ProccessEntry with true. The detail calls below
                        // pass Summary == null, so they get true only when no summary is being
                        // built.
                        if (summaryHash != null)
                            ProccessEntry(summaryHash, sle, true);
                        else
                            Summary.Add(sle);
                    }
                }


                // In the detail pass, an ID whose list is null, or one outside the four cases,
                // falls through to return true.
                switch (entry.EventId)
                {

                    case 4624:
                        if (Logon4624 != null)
                        {
                            SecurityEntry4624 securityEntry = new SecurityEntry4624(entry);

                            // A logon-type mismatch returns false, and 4634 applies the same
                            // check. 4647 and 4768 check only the user.
                            if (!TypeModel.LogonTypesModel.IsLogonTypeMatch(securityEntry.LogonType))
                                return false;

                            if (!IncludeUser(userHash, securityEntry.AccountName))
                                return false;

                            // With ShowCount set, the parsed SecurityEntry4624 goes into the
                            // dictionary and Complete later lists its Entry. Otherwise the raw
                            // entry is listed directly.
                            if (detailHash4624 != null)//only include detail if required
                                ProccessEntry(detailHash4624, securityEntry, Summary == null);
                            else
                                Logon4624.Add(entry);
                        }
                        break;



                    case 4634:
                        if (Logon4634 != null)
                        {

                            SecurityEntry4634 securityEntry = new SecurityEntry4634(entry);

                            if (!TypeModel.LogonTypesModel.IsLogonTypeMatch(securityEntry.LogonType))
                                return false;

                            if (!IncludeUser(userHash, securityEntry.AccountName))
                                return false;

                            if (detailHash4634 != null)
                                ProccessEntry(detailHash4634, securityEntry, Summary == null);
                            else
                                Logon4634.Add(entry);
                        }
                        break;

                    case 4647:
                        if (Logon4647 != null)
                        {
                            SecurityEntry4647 securityEntry = new SecurityEntry4647(entry);

                            if (!IncludeUser(userHash, securityEntry.AccountName))
                                return false;

                            if (detailHash4647 != null)
                                ProccessEntry(detailHash4647, securityEntry, Summary == null);
                            else
                                Logon4647.Add(entry);
                        }
                        break;

                    case 4768:
                        if (Logon4768 != null)
                        {
                            SecurityEntry4768 securityEntry = new SecurityEntry4768(entry);

                            if (!IncludeUser(userHash, securityEntry.AccountName))
                                return false;

                            if (detailHash4768 != null)
                                ProccessEntry(detailHash4768, securityEntry, Summary == null);
                            else
                                Logon4768.Add(entry);
                        }
                        break;


                }
            } 
            catch (Exception ex)
            {
                Log(Level.ERROR, "".AppendKvps(new Dictionary<string, object>()
                {
                    { Resources.EVENT_ID, entry.Id },
                    { Resources.ERROR, ex.Message }
                }));

            }
                
            return true;
        }
      

        /// <summary>
        /// Copies dictionary values into their lists before the tables are built, so in ShowCount
        /// mode the rows follow the dictionary's enumeration. Tables are then added in the order
        /// summary, 4624, 4768, 4634, 4647, each only when its flag is set.
        /// </summary>
        protected override void Complete(SResultModel srm)
        {
            if (summaryHash != null)
            {
                foreach (var item in summaryHash)
                    Summary.Add(item.Value);
            }

            if (detailHash4624 != null)
            {
                foreach (var item in detailHash4624)
                    Logon4624.Add(item.Value.Entry);
            }

            if (detailHash4634 != null)
            {
                foreach (var item in detailHash4634)
                    Logon4634.Add(item.Value.Entry);
            }

            if (detailHash4647 != null)
            {
                foreach (var item in detailHash4647)
                    Logon4647.Add(item.Value.Entry);
            }

            if (detailHash4768 != null)
            {
                foreach (var item in detailHash4768)
                    Logon4768.Add(item.Value.Entry);
            }

            // Nothing is added unless the content is a TableReportContentModel, but the level and
            // message are set regardless.
            if (ad.BaseContent is TableReportContentModel contentModel)
            {


                if (TypeModel.Summary)
                    contentModel.DataTables.Add(SuccessLogonSummaryEntryViewModel.ToDataTable(TypeModel, Summary));//Summary

                if (TypeModel.Logon4624)
                    contentModel.DataTables.Add(SecurityEntry4624ViewModel.ToDataTable(TypeModel, Logon4624));

                if (TypeModel.Logon4768)
                    contentModel.DataTables.Add(SecurityEntry4768ViewModel.ToDataTable(TypeModel, Logon4768));

                if (TypeModel.Logon4634)
                    contentModel.DataTables.Add(SecurityEntry4634ViewModel.ToDataTable(TypeModel, Logon4634));

                if (TypeModel.Logon4647)
                    contentModel.DataTables.Add(SecurityEntry4647ViewModel.ToDataTable(TypeModel, Logon4647));

            }


            ad.Level = Level.INFO;
            ad.Message = $"{Resources.REPORT_COMPLETED}  {srm.Message}";

        }

        /// <summary>
        /// Returns the same ad instance that Complete filled.
        /// </summary>
        public override ActionData CreateCompleteActionData(SResultModel result)
        {
           

            return ad;
        }
        #endregion

        /// <summary>
        /// Checks the dictionaries as well as the lists, because in ShowCount mode the lists stay
        /// empty until Complete. Returns true only if every existing collection is empty.
        /// </summary>
        protected override bool IsEmpty()
        {
           if(summaryHash != null && summaryHash.Count > 0)
                return false;

            if (detailHash4624 != null && detailHash4624.Count > 0)
                return false;

            if (detailHash4634 != null && detailHash4634.Count > 0)
                return false;

            if (detailHash4647 != null && detailHash4647.Count > 0)
                return false;

            if (detailHash4768 != null && detailHash4768.Count > 0)
                return false;

            if (Summary != null && Summary.Count > 0)
                return false;

            if (Logon4624 != null && Logon4624.Count > 0)
                return false;

            if (Logon4634 != null && Logon4634.Count > 0)
                return false;

            if (Logon4647 != null && Logon4647.Count > 0)
                return false;

            if (Logon4768 != null && Logon4768.Count > 0)
                return false;

            return true;
        }
    }
}
