/*
 * Reads the settings of an action that writes an event log entry: target computer, log name, entry
 * type, source, message, event id and category. All are taken from a BinaryReader in one fixed
 * order and exposed read-only.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ServerManager.Lib.Actions.EventLogEntry
{
    public class EventLogEntryCfg : BaseActionCfg
    {
        private const byte VERSION_1 = 1;

    #region Private Variable Members

        // Serialized
        private string computer;
        private string logName;
        private EventLogEntryType entryType;
        private string source;
        private string message;
        private int eventId;
        private short category;
    #endregion

    #region Public Properties

        public EventLogEntryCfg(BinaryReader br) : base()
        {
            byte version = br.ReadByte();
            // The version byte must be 1; 0 or a higher value throws before the body is read, so
            // callers get an exception rather than misaligned fields.
            if ((version > VERSION_1) || (version == 0)) throw new Exception("EventLogEntryCfg: Invalid version");

            this.computer = br.ReadString();
            this.logName = br.ReadString();
            // The entry type is stored as a 32-bit integer and cast without a range check, so a
            // stored number outside EventLogEntryType gives an enum value with no named member.
            this.entryType = (EventLogEntryType)br.ReadInt32();
            this.source = br.ReadString();
            this.message = br.ReadString();
            this.eventId = br.ReadInt32();
            this.category = br.ReadInt16();
        }
        
        /// <summary>
        /// Type of action config.
        /// </summary>
        public override ActionTypes Type
        {
            get { return ActionTypes.EventLog; }
        }

        public string Computer
        {
            get { return computer; }
        }

        public string LogName
        {
            get { return logName; }
        }

        public EventLogEntryType EntryType
        {
            get { return entryType; }
        }

        public string Source
        {
            get { return source; }
        }

        public string Message
        {
            get { return message; }
        }
        
        public int EventId
        {
            get { return eventId; }
        }
        
        public short Category
        {
            get { return category; }
        }

    #endregion

    }
}
