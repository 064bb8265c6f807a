/*
 * Maps Windows event log records onto the EvriVio entry types. One method classifies Security log
 * records as success or failure audits, another translates standard event levels, and a third
 * reads the task display name without letting a read failure escape.
 */
extern alias eventing;
using ServerManagerLibrary;
using System;
using eventing::System.Diagnostics.Eventing.Reader;

namespace ServerManagerWindowsLibrary
{
    public static class EventRecordExtensions
    {
        /// <summary>
        /// A fixed set of event IDs maps straight to SuccessAudit, and one ID maps to FailureAudit.
        /// Any other ID is classified by its keyword display names, matched case-insensitively
        /// against the audit success and failure resource strings, with the first match winning.
        /// Absent keywords, no match, or an exception while reading them all give Information.
        /// </summary>
        public static EvriVio.EventLogEntryType GetSecurityEventLogEntryType(this EventRecord e)
        {
            int id = e.Id;

            //https://docs.microsoft.com/en-us/windows/security/threat-protection/auditing/security-auditing-overview#bkmk-audit-events
            switch (id)
            {
                case 4624:
                case 4627:
                case 4634:
                case 4648:
                case 4662:
                case 4672:
                case 4932:
                case 4933:
                    return EvriVio.EventLogEntryType.SuccessAudit;
                case 4625:
                    return EvriVio.EventLogEntryType.FailureAudit;
                default:
                    try
                    {
                        if (e.KeywordsDisplayNames == null)
                        {
                            return EvriVio.EventLogEntryType.Information;
                        }

                        if (e.KeywordsDisplayNames != null)
                        {
                            foreach (string s in e.KeywordsDisplayNames)
                            {
                                if (string.Compare(s, Resources.EVT_AUDIT_SUCCESS, true) == 0)
                                {
                                    return EvriVio.EventLogEntryType.SuccessAudit;
                                }
                                if (string.Compare(s, Resources.EVT_AUDIT_FAILURE, true) == 0)
                                {
                                    return EvriVio.EventLogEntryType.FailureAudit;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    return EvriVio.EventLogEntryType.Information;
            }
        }

        public static EvriVio.EventLogEntryType GetEventLogEntryType(this EventRecord e)
        {
            // A record with no level reads as 0, which is StandardEventLevel.LogAlways and is
            // therefore reported as Error; levels outside the listed values fall to Information.
            switch ((StandardEventLevel)e.Level.GetValueOrDefault())
            {
                case StandardEventLevel.Verbose:
                case StandardEventLevel.Informational:
                    return EvriVio.EventLogEntryType.Information;
                case StandardEventLevel.Warning:
                    return EvriVio.EventLogEntryType.Warning;
                case StandardEventLevel.LogAlways:
                case StandardEventLevel.Critical:
                case StandardEventLevel.Error:
                    return EvriVio.EventLogEntryType.Error;
                default:
                    return EvriVio.EventLogEntryType.Information;
            }
        }

        /// <summary>
        /// Any exception raised while reading TaskDisplayName becomes null, so callers must accept
        /// an absent task name.
        /// </summary>
        public static string GetTaskDisplayName(this EventRecord e)
        {
            try
            {
                return e.TaskDisplayName;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
