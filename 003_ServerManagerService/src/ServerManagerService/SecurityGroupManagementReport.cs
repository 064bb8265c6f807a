/*
 * Collects security log entries with the listed event IDs into SecurityGroupManagementEntry rows
 * and renders them as one report table. Initialize sets the event IDs and a fresh entry list.
 * ProcessEntry is called once per event and wraps it in the per-ID entry class. When a member
 * value is present, it replaces that value with an account name looked up over WMI, through a
 * cache kept for the life of the instance. Complete adds the table to the shared action data ad,
 * which CreateCompleteActionData returns, and IsEmpty reports whether any entry was stored.
 */
using EvriVio;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.Management;
using System.Xml.Serialization;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class SecurityGroupManagementReport : BaseSecurityEventLogReport<SecurityGroupManagementReportModel>
    {
        private List<SecurityGroupManagementEntry> entries;

        /// <summary>
        /// These IDs match the cases of the switch in ProcessEntry one for one. An ID added here
        /// without a matching case makes ProcessEntry return false for it.
        /// </summary>
        private readonly int[] EVENT_IDS = new int[] { 4727, 4728, 4729, 4730, 4731, 4732, 4733, 4734, 4735, 4737,
            4754, 4755, 4756, 4757, 4758, 4764};

        /// <summary>
        /// Maps an unresolved MemberUserName to its looked-up name. It is created with the instance
        /// and not cleared by Initialize, and it is keyed by the unresolved value alone, not by
        /// host.
        /// </summary>
        private Dictionary<string, string> Users = new Dictionary<string, string>();

        public SecurityGroupManagementReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) :
    base(reportModel, startDateTime, logger)
        {


        }


        #region Runnable                
        protected override void Initialize()
        {
            base.Initialize();

            // Each Initialize rebuilds EventIds from the array and replaces the entry list.
            EventIds = new HashSet<int>(EVENT_IDS);
            entries = new List<SecurityGroupManagementEntry>();
            
        }

        /// <summary>
        /// Returns true only when the event became an entry and was stored. Unhandled IDs return
        /// false, and so does any exception from parsing or lookup handling, which is logged at
        /// ERROR with the event's Id.
        /// </summary>
        protected override bool ProcessEntry(HostModel host, ServerManagerLibrary.CBEventLogEntry entry)
        {
            try
            {
                SecurityGroupManagementEntry sge = null;

                switch (entry.EventId)
                {  
                    case 4727:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4727(entry)); 
                        break;

                    case 4728:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4728(entry));
                        break;

                    case 4729:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4729(entry));
                        break;

                    case 4730:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4730(entry));
                        break;

                    case 4731:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4731(entry));
                        break;

                    case 4732:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4732(entry));
                        break;
                    case 4733:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4733(entry));
                        break;

                    case 4734:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4734(entry));                        
                        break;

                    case 4735:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4735(entry));
                        break;

                    case 4737:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4737(entry));
                        break;

                    case 4754:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4754(entry));
                        break;

                    case 4755:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4755(entry));
                        break;

                    case 4756:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4756(entry));
                        break;

                    case 4757:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4757(entry));
                        break;

                    case 4758:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4758(entry));
                        break;

                    case 4764:
                        sge = new SecurityGroupManagementEntry(new SecurityEntry4764(entry));
                        break;
                }
                

                if (sge == null)
                    return false;
                
                // A cache hit swaps in the cached name without a WMI call. On a miss the lookup
                // runs only when a host is given; otherwise the value stays unresolved and nothing
                // is cached.
                if(!string.IsNullOrEmpty(sge.MemberUserName))
                {
                    if (Users.ContainsKey(sge.MemberUserName))
                    {
                        sge.MemberUserName = Users[sge.MemberUserName];
                    }
                    else
                    {
                        if (host != null)
                        {
                            string userKey = sge.MemberUserName;

                            try
                            {
                                ManagementScope scope = WmiHelper.GetManagementScope(host);
                                
                                // If the lookup throws, this assignment never happens, so
                                // MemberUserName keeps its original value and a warning with host
                                // and SID is logged.
                                sge.MemberUserName = UserAccountHelper.GetUserFromSid(scope, sge.MemberUserName);

                                
                            } 
                            catch (Exception ex)
                            {
                                Log(Level.WARN, Resources.ERROR_UNABLE_RESOLVE_SID.AppendKvps(new Dictionary<string, object>()
                                {
                                    { Resources.HOST, host } ,
                                    { "SID", userKey},
                                    { Resources.ERROR, ex.Message }
                                }));

                            }

                            // Failed lookups are cached too, mapping the value to itself, so each
                            // value is looked up at most once per cache. The earlier ContainsKey
                            // check keeps Add from ever seeing a duplicate key.
                            Users.Add(userKey, sge.MemberUserName);
                        }
                    }
                }

                // Recreates the list if ProcessEntry runs while it is still null.
                if (entries == null)
                    entries = new List<SecurityGroupManagementEntry>();

                entries.Add(sge);
            }
            catch(Exception ex)
            {
                Log(Level.ERROR, "".AppendKvps(new Dictionary<string, object>()
                {
                    { Resources.EVENT_ID, entry.Id },
                    { Resources.ERROR, ex.Message }
                }));

                return false;
            }

            return true;
        }

        /// <summary>
        /// The table is added only when the content is a TableReportContentModel, but the level and
        /// message are set either way.
        /// </summary>
        protected override void Complete(SResultModel srm)
        {
            if (ad.BaseContent is TableReportContentModel contentModel)
            {
                contentModel.DataTables.Add(SecurityGroupManagementEntry.ToDataTable(TypeModel, entries));                                                    
            }

            ad.Level = Level.INFO;
            ad.Message = $"{Resources.REPORT_COMPLETED}  {srm.Message}"; 
            
            
        }

        /// <summary>
        /// Returns the same ad instance that Complete filled rather than building a new one.
        /// </summary>
        public override ActionData CreateCompleteActionData(SResultModel result)
        {
            return ad;
        }

        /// <summary>
        /// Reports empty both before Initialize has created the list and when no event was stored.
        /// </summary>
        protected override bool IsEmpty()
        {
            return entries == null || entries.Count == 0;
            
        }
        #endregion


    }
}
