/*
 * Reads a simple event log filter: a version byte that must be 1, then a byte count of up to 255
 * criteria. Each criterion is a fixed sequence of host, log, visibility, entry type mask, message,
 * match and regex flags, source, category, user, event and flag. SimpleFilterCriteriaCfg exposes
 * the entry type mask through five Boolean properties, one for each EventLogEntryType value it
 * uses.
 */
using ServerManager.Lib.Filters;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ServerManager.Lib.Logs.EventLogs.Filters
{
    public class SimpleFilterCfg : BaseFilterCfg
    {
        /// <summary>
        /// The constructor fills this list once. The Criteria property returns this same list, so
        /// callers that edit it change the filter.
        /// </summary>
        List<SimpleFilterCriteriaCfg> criteria = new List<SimpleFilterCriteriaCfg>();

        const byte VERSION_1 = 1;

        public SimpleFilterCfg(BinaryReader br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
                throw new Exception("SimpleFilterCfg: Invalid version");

            byte count = br.ReadByte();
            // Records are read back to back, so one misread field shifts every later record.
            for(int i = 0; i < count; i++)
                criteria.Add(new SimpleFilterCriteriaCfg(version, br));
        }

        public override FilterTypes Type
        {
            get { return FilterTypes.EventLogSimple; }
        }
        public List<SimpleFilterCriteriaCfg> Criteria
        {
            get
            {
                return criteria;
            }
        }
    }

    public class SimpleFilterCriteriaCfg
    {
        public string Host;
        public string Log;
        /// <summary>
        /// The constructor replaces both this default and the entry type default below with values
        /// from the stream.
        /// </summary>
        public Logs.Filters.CriteriaVisibility Visibility = Logs.Filters.CriteriaVisibility.Include;
        public string Event;
        public EventLogEntryType EventLogEntryTypes = EventLogEntryType.Information | EventLogEntryType.Warning | EventLogEntryType.Error | EventLogEntryType.SuccessAudit | EventLogEntryType.FailureAudit;
        public string Message;
        public bool MatchCase;
        public bool UseRegEx;
        public string Source;
        public string Category;
        public string User;
        public ServerManagerLibrary.CriteriaFlag Flag;

        /// <summary>
        /// Get tests the Information bit of EventLogEntryTypes. Set adds the bit with OR, and
        /// clears it with XOR only when it is present, because XOR on an absent bit would set it
        /// instead.
        /// </summary>
        public bool Information
        {
            get
            {
                return EventLogEntryType.Information == (EventLogEntryType.Information & this.EventLogEntryTypes);
            }
            set
            {
                // For example, with Information and Error set, setting Information to false
                // removes only Information and leaves Error.
                if (value)
                    this.EventLogEntryTypes |= EventLogEntryType.Information;
                else if ((EventLogEntryType.Information & this.EventLogEntryTypes) == EventLogEntryType.Information)
                    this.EventLogEntryTypes ^= EventLogEntryType.Information;
            }
        }
        /// <summary>
        /// Warning, Error, SuccessAudit and FailureAudit follow the same pattern, each on its own
        /// bit.
        /// </summary>
        public bool Warning
        {
            get
            {
                return EventLogEntryType.Warning == (EventLogEntryType.Warning & this.EventLogEntryTypes);
            }
            set
            {
                if (value)
                    this.EventLogEntryTypes |= EventLogEntryType.Warning;
                else if ((EventLogEntryType.Warning & this.EventLogEntryTypes) == EventLogEntryType.Warning)
                    this.EventLogEntryTypes ^= EventLogEntryType.Warning;
            }
        }
        public bool Error
        {
            get
            {
                return EventLogEntryType.Error == (EventLogEntryType.Error & this.EventLogEntryTypes);
            }
            set
            {
                if (value)
                    this.EventLogEntryTypes |= EventLogEntryType.Error;
                else if ((EventLogEntryType.Error & this.EventLogEntryTypes) == EventLogEntryType.Error)
                    this.EventLogEntryTypes ^= EventLogEntryType.Error;
            }
        }
        public bool SuccessAudit
        {
            get
            {
                return EventLogEntryType.SuccessAudit == (EventLogEntryType.SuccessAudit & this.EventLogEntryTypes);
            }
            set
            {
                if (value)
                    this.EventLogEntryTypes |= EventLogEntryType.SuccessAudit;
                else if ((EventLogEntryType.SuccessAudit & this.EventLogEntryTypes) == EventLogEntryType.SuccessAudit)
                    this.EventLogEntryTypes ^= EventLogEntryType.SuccessAudit;
            }
        }
        public bool FailureAudit
        {
            get
            {
                return EventLogEntryType.FailureAudit == (EventLogEntryType.FailureAudit & this.EventLogEntryTypes);
            }
            set
            {
                if (value)
                    this.EventLogEntryTypes |= EventLogEntryType.FailureAudit;
                else if ((EventLogEntryType.FailureAudit & this.EventLogEntryTypes) == EventLogEntryType.FailureAudit)
                    this.EventLogEntryTypes ^= EventLogEntryType.FailureAudit;
            }
        }

        /// <summary>
        /// Fields are read in stream order, which differs from declaration order: Event comes after
        /// User, just before Flag.
        /// </summary>
        public SimpleFilterCriteriaCfg(byte version, BinaryReader br)
        {
            Host = br.ReadString();
            Log = br.ReadString();
            Visibility = (Logs.Filters.CriteriaVisibility)br.ReadByte();
            // The mask fits in a single byte, since the five EventLogEntryType values 1, 2, 4, 8
            // and 16 add up to 31.
            EventLogEntryTypes = (EventLogEntryType)br.ReadByte();
            Message = br.ReadString();
            MatchCase = br.ReadBoolean();
            UseRegEx = br.ReadBoolean();
            Source = br.ReadString();
            Category = br.ReadString();
            User = br.ReadString();
            Event = br.ReadString();
            // Visibility and Flag are cast from single bytes with no range check, so any byte
            // value is kept.
            Flag = (ServerManagerLibrary.CriteriaFlag)br.ReadByte();

            if(version == 0)
            {
                Host = Host.Replace("\\\\", "\\");
                Log = Log.Replace("\\\\", "\\");
                Message = Message.Replace("\\\\", "\\");
                Source = Source.Replace("\\\\", "\\");
                Category = Category.Replace("\\\\", "\\");
                User = User.Replace("\\\\", "\\");
                Event = Event.Replace("\\\\", "\\");
            }
        }
    }
}
