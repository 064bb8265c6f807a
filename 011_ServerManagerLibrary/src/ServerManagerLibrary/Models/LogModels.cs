using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvriVio;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// What every log entry has, whatever its log type. The id is not part of it: a repository
    /// numbers its entries itself (the search documents carry string ids), and the entry built
    /// from one gets its id passed beside it.
    /// </summary>
    public interface IBaseLogEntry
    {
        string Host { get; set; }
        DateTime Date { get; }
        FlagTypes Flag { get; set; }
        string Notes { get; set; }
    }

    /// <summary>
    /// An event log entry, whichever reader produced it.
    /// </summary>
    public interface IEventLogEntry : IBaseLogEntry
    {
        string Log { get; }
        EventLogEntryType Level { get; }
        string Source { get; }
        string Category { get; }
        uint EventIdentifier { get; }
        string Message { get; }
        string User { get; }
        byte[] Data { get; }
        ushort CategoryId { get; }
        string[] InsertionStrings { get; }
    }

    /// <summary>
    /// Base of the entries a log repository stores.
    /// </summary>
    [Serializable]
    public abstract class BaseEntry
    {
        public int Id { get; set; }
        public string Host { get; set; }
        public FlagTypes Flag { get; set; }
        public string Notes { get; set; }

        public abstract DateTime Date { get; }

        /// <summary>
        /// The entry's time (Date), under the name the repositories and readers use.
        /// </summary>
        public DateTime DateTime => Date;

        /// <summary>The entry's text (the kinds of entries that have one keep it themselves).</summary>
        public virtual string Message { get; set; }

        /// <summary>The entry's text as a summary line names it.</summary>
        public virtual string SummaryMessage => Message;

        /// <summary>The entry's position among entries read together (ties of equal times).</summary>
        public virtual int Index { get; set; }

        /// <summary>How many entries this one stands for (collapsed duplicates); 0 or 1 for one.</summary>
        public virtual int Count { get; set; }

        /// <summary>The time between the start entry and this follow-up entry of a proximity rule.</summary>
        public TimeSpan? ProximityTimeSpan { get; set; }

        /// <summary>
        /// The entry passed the report's filters (and their frequency rules).
        /// </summary>
        public bool Filtered { get; set; }

        /// <summary>
        /// The log the entry was read from (data provider, log type, host, log), when a reader
        /// that reads several logs sets it.
        /// </summary>
        public LogRepositoryLogModel LogRepositoryLogModel { get; set; }

        /// <summary>
        /// The format version the entry was read or is written in (file-system stores).
        /// </summary>
        public byte Version { get; set; }

        /// <summary>
        /// The entry's values by column key, from splitting its text into columns.
        /// </summary>
        public Dictionary<string, ColumnValueModel> ColumnValueModels { get; } = new Dictionary<string, ColumnValueModel>();

        public void AddColumn(ColumnModel column, string value)
        {
            ColumnValueModels[column.Key] = new ColumnValueModel { Column = column, Value = value };
        }

        public void AddColumn(ColumnModel column, object value)
        {
            ColumnValueModels[column.Key] = new ColumnValueModel { Column = column, Value = value };
        }

        /// <summary>
        /// Takes the column's value from a row read from a repository table, when the table has
        /// the column and the value is not NULL.
        /// </summary>
        public void AddColumn(ColumnModel column, System.Data.Common.DbDataReader dr)
        {
            object value = RepositoryRowReader.GetValue(dr, column.Key);
            if (value != null)
                ColumnValueModels[column.Key] = new ColumnValueModel { Column = column, Value = value };
        }

        public void AddColumn(ColumnModel column, System.Data.DataRow dr)
        {
            object value = RepositoryRowReader.GetValue(dr, column.Key);
            if (value != null)
                ColumnValueModels[column.Key] = new ColumnValueModel { Column = column, Value = value };
        }
    }

    /// <summary>
    /// One event log entry. It is written without its log name: the file or message that carries
    /// a batch of entries names the log once, and each entry is read back with it.
    /// </summary>
    [Serializable]
    public class CBEventLogEntry : BaseEntry, IEventLogEntry, XPlatformShared.Protocols.ISerializable
    {
        /// <summary>
        /// Message file of each source and value name (key: hash of both), or null where there is
        /// none, so the registry is read once per pair.
        /// </summary>
        public static readonly Dictionary<int, string> MessageFileNames = new Dictionary<int, string>();

        protected string log;
        protected string message;
        protected string auxiliary;
        protected long timeGenerated;

        public CBEventLogEntry()
        {
        }

        /// <summary>The entry a "less than" rule reports when no entry matched within the time.</summary>
        public CBEventLogEntry(TimeSpan timeSpan)
        {
            timeGenerated = DateTime.Now.Ticks;
            message = $"{Resources.LOG_MONITOR_ENTRY_NOT_FOUND_WITHIN} {timeSpan}";
        }

        public void SetDateTime(DateTime dateTime) => timeGenerated = dateTime.Ticks;

        public void SetLog(string log) => this.log = log;

        /// <summary>
        /// An empty entry of that log; isNew marks an entry not yet stored.
        /// </summary>
        public CBEventLogEntry(string log, bool isNew)
        {
            this.log = log;
            IsNew = isNew;
        }

        public CBEventLogEntry(string log, BinaryReader br)
        {
            this.log = log;
            SerializeIn(br);
        }

        /// <summary>
        /// An entry read from a store other than the primary one (auxiliary names it).
        /// </summary>
        public CBEventLogEntry(string auxiliary, string log, BinaryReader br)
            : this(log, br)
        {
            this.auxiliary = auxiliary;
        }

        /// <summary>
        /// A row of an event log table: host, level_id, source, category, eventId, user, message,
        /// data, categoryId, insertionStrings (UTF-16 strings each ended by two zero bytes), date,
        /// id, flag and notes.
        /// </summary>
        public CBEventLogEntry(string log, System.Data.Common.DbDataReader dr)
            : this(log, n => RepositoryRowReader.GetValue(dr, n))
        {
        }

        public CBEventLogEntry(string auxiliary, string log, System.Data.Common.DbDataReader dr)
            : this(log, dr)
        {
            this.auxiliary = auxiliary;
        }

        public CBEventLogEntry(string log, System.Data.DataRow dr)
            : this(log, n => RepositoryRowReader.GetValue(dr, n))
        {
        }

        public CBEventLogEntry(string auxiliary, string log, System.Data.DataRow dr)
            : this(log, dr)
        {
            this.auxiliary = auxiliary;
        }

        private CBEventLogEntry(string log, Func<string, object> get)
        {
            this.log = log;
            RepositoryRowReader.ReadBase(this, get);
            Host = get("host") as string;
            object level = get("level_id");
            Level = level == null ? default(EventLogEntryType) : (EventLogEntryType)Convert.ToUInt16(level);
            Source = get("source") as string;
            Category = get("category") as string;
            object categoryId = get("categoryId");
            CategoryId = categoryId == null ? (ushort)0 : Convert.ToUInt16(categoryId);
            object eventId = get("eventId");
            EventIdentifier = eventId == null ? 0 : Convert.ToUInt32(eventId);
            User = get("user") as string;
            message = get("message") as string;
            Data = get("data") as byte[];
            if (get("insertionStrings") is byte[] insertionStrings)
            {
                InsertionStrings = System.Text.Encoding.Unicode.GetString(insertionStrings).TrimEnd('\0').Split('\0');
            }
            timeGenerated = RepositoryRowReader.ToDateTime(get("date")).Ticks;
        }

        public bool IsNew { get; set; }
        public string Log { get => log; set => log = value; }
        public string Auxiliary => auxiliary;
        public uint RecordNumber { get; set; }
        public EventLogEntryType Level { get; set; }
        public string Source { get; set; }
        public string Category { get; set; }
        public ushort CategoryId { get; set; }
        public uint EventIdentifier { get; set; }
        public string User { get; set; }
        public byte[] Data { get; set; }
        public string[] InsertionStrings { get; set; }
        /// <summary>
        /// The message text loaded from the source's message file, when one was found.
        /// </summary>
        public string SavedMessage { get; set; }

        /// <summary>
        /// When the entry was written, in ticks of local time.
        /// </summary>
        public long TimeGenerated
        {
            get { return timeGenerated; }
            set { timeGenerated = value; }
        }

        public override DateTime Date => new DateTime(timeGenerated);

        /// <summary>
        /// The formatted message; without one, the message file text, or else the insertion
        /// strings as they are.
        /// </summary>
        public override string Message
        {
            get
            {
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
                if (!string.IsNullOrEmpty(SavedMessage))
                {
                    return SavedMessage;
                }
                return InsertionStrings == null ? string.Empty : string.Join(" ", InsertionStrings);
            }
        }

        public void SetMessage(string message)
        {
            this.message = message;
        }

        /// <summary>
        /// The message the entry was given (read or set), without the fallbacks of Message.
        /// </summary>
        public string ActualMessage => message;

        /// <summary>
        /// The event id as the event viewer shows it: the low 16 bits of EventIdentifier (the
        /// high bits are qualifiers).
        /// </summary>
        public int EventId => (int)(EventIdentifier & 0xFFFF);

        /// <summary>How often a report met this entry (or its equivalents); not stored.</summary>
        public override int Count { get; set; }

        /// <summary>The host, with the file the entry was read from when it came from one.</summary>
        public string DisplayHost => string.IsNullOrEmpty(auxiliary) ? Host : Host + " (" + auxiliary + ")";

        /// <summary>
        /// The entry is shown with its log's name (set by readers that list several logs).
        /// </summary>
        public bool IncludeLog { get; set; }

        /// <summary>
        /// The index of the count-th "\r\n" in the message, or -1 when it has fewer.
        /// </summary>
        protected static int IndexOfCRLF(string message, int count)
        {
            int index = -1;
            for (int i = 0; i < count; i++)
            {
                index = message.IndexOf("\r\n", index + 1, StringComparison.Ordinal);
                if (index < 0)
                {
                    return -1;
                }
            }
            return index;
        }

        public void SerializeIn(BinaryReader br)
        {
            Id = br.ReadInt32();
            RecordNumber = br.ReadUInt32();
            timeGenerated = br.ReadInt64();
            Host = br.ReadString();
            Source = br.ReadString();
            Category = br.ReadString();
            CategoryId = br.ReadUInt16();
            EventIdentifier = br.ReadUInt32();
            Level = (EventLogEntryType)br.ReadUInt16();
            User = br.ReadString();
            message = br.ReadString();
            InsertionStrings = br.ReadStrings();
            Data = br.ReadBytes(br.ReadInt32());
            Flag = (FlagTypes)br.ReadByte();
            Notes = br.ReadString();
            auxiliary = br.ReadBoolean() ? br.ReadString() : null;
        }

        public void SerializeOut(BinaryWriter bw)
        {
            bw.Write(Id);
            bw.Write(RecordNumber);
            bw.Write(timeGenerated);
            bw.WriteString(Host);
            bw.WriteString(Source);
            bw.WriteString(Category);
            bw.Write(CategoryId);
            bw.Write(EventIdentifier);
            bw.Write((ushort)Level);
            bw.WriteString(User);
            bw.WriteString(Message);
            bw.Write(InsertionStrings ?? new string[0]);
            bw.WriteBytes(Data);
            bw.Write((byte)Flag);
            bw.WriteString(Notes);
            bw.Write(auxiliary != null);
            if (auxiliary != null)
            {
                bw.Write(auxiliary);
            }
        }

        public override string ToString()
        {
            return $"{Date} {Level} {Source} {EventIdentifier}";
        }
    }

    [Serializable]
    public class SyslogEntry : BaseEntry, XPlatformShared.Protocols.ISerializable
    {
        protected DateTime dt;
        protected string message;
        protected string auxiliary;

        public SyslogEntry() { }

        /// <summary>The entry a "less than" rule reports when no entry matched within the time.</summary>
        public SyslogEntry(TimeSpan timeSpan)
        {
            DateTime = DateTime.Now;
            message = $"{Resources.LOG_MONITOR_ENTRY_NOT_FOUND_WITHIN} {timeSpan}";
        }

        /// <summary>
        /// An empty entry of the syslog receiver with these settings.
        /// </summary>
        public SyslogEntry(SyslogServerModel model) { }

        /// <summary>
        /// A row of a syslog table: host, priority, facility, message, date, id, flag, notes.
        /// </summary>
        public SyslogEntry(System.Data.Common.DbDataReader dr, SyslogServerModel model)
            : this(n => RepositoryRowReader.GetValue(dr, n))
        {
        }

        public SyslogEntry(string auxiliary, System.Data.Common.DbDataReader dr, SyslogServerModel model)
            : this(dr, model)
        {
            this.auxiliary = auxiliary;
        }

        public SyslogEntry(System.Data.DataRow dr, SyslogServerModel model)
            : this(n => RepositoryRowReader.GetValue(dr, n))
        {
        }

        public SyslogEntry(string auxiliary, System.Data.DataRow dr, SyslogServerModel model)
            : this(dr, model)
        {
            this.auxiliary = auxiliary;
        }

        private SyslogEntry(Func<string, object> get)
        {
            RepositoryRowReader.ReadBase(this, get);
            Host = get("host") as string;
            Priority = (Priority)Convert.ToByte(get("priority") ?? 0);
            Facility = (Facility)Convert.ToByte(get("facility") ?? 0);
            message = get("message") as string;
            dt = RepositoryRowReader.ToDateTime(get("date"));
        }

        /// <summary>
        /// An entry of a file-system syslog file, in the order SerializeOut writes it.
        /// </summary>
        public SyslogEntry(BinaryReader br)
        {
            SerializeIn(br);
        }

        /// <summary>Reads what SerializeOut writes (the syslog server sends entries to real-time viewers so).</summary>
        public void SerializeIn(BinaryReader br)
        {
            dt = new DateTime(br.ReadInt64());
            Host = br.ReadString();
            Priority = (Priority)br.ReadByte();
            Facility = (Facility)br.ReadByte();
            message = br.ReadString();
            Flag = (FlagTypes)br.ReadByte();
            Notes = br.ReadString();
        }

        public SyslogEntry(string auxiliary, BinaryReader br)
            : this(br)
        {
            this.auxiliary = auxiliary;
        }

        public void SerializeOut(BinaryWriter bw)
        {
            bw.Write(dt.Ticks);
            bw.WriteString(Host);
            bw.Write((byte)Priority);
            bw.Write((byte)Facility);
            bw.WriteString(message);
            bw.Write((byte)Flag);
            bw.WriteString(Notes);
        }

        public DateTime DateTime { get => dt; set => dt = value; }
        public Priority Priority { get; set; }
        public Facility Facility { get; set; }
        public override string Message { get => message; set => message = value; }
        public string Auxiliary => auxiliary;
        /// <summary>The number the receiver gave the entry, counting from its start.</summary>
        public override int Index { get; set; }
        /// <summary>
        /// The parts of an RFC 5424 message besides its text: APP-NAME, PROCID, MSGID and
        /// STRUCTURED-DATA (null for RFC 3164 messages).
        /// </summary>
        /// <summary>The log a host's syslog messages are kept in.</summary>
        public string Log => "Syslog";

        /// <summary>The row of the syslog monitor's default table (level, priority, time, host,
        /// facility, application, process, message id, data, message).</summary>
        public object[] ToRealTimeMonitorRow() => new object[] { Priority, Priority.ToString(), DateTime, Host, Facility.ToString(), Application, ProcessId, MessageId, Data, Message };

        public string Application { get; set; }
        public string ProcessId { get; set; }
        public string MessageId { get; set; }
        public string Data { get; set; }

        public override DateTime Date => DateTime;
    }

    [Serializable]
    public class SnmpTrapEntry : BaseEntry, XPlatformShared.Protocols.ISerializable
    {
        public DateTime DateTime { get; set; }
        public string TrapOid { get; set; }
        public string Oid { get; set; }
        public string Value { get; set; }
        /// <summary>The number the trap receiver gave the entry, counting from its start.</summary>
        public override int Index { get; set; }

        public SnmpTrapEntry() { }

        /// <summary>
        /// One variable of a trap just received from the host, stamped with the time of receipt.
        /// </summary>
        public SnmpTrapEntry(string host, string trapOid, SnmpVariableModel variable, SnmpTrapServerModel model)
        {
            Host = host;
            TrapOid = trapOid;
            Oid = variable.Oid;
            Value = variable.Value;
            DateTime = DateTime.Now;
        }

        /// <summary>
        /// The type of the variable's value.
        /// </summary>
        public SnmpDataTypes DataType { get; set; }
        public string Auxiliary { get; set; }

        /// <summary>
        /// A row of an SNMP trap table: host, trapOid, oid, dataType, value, date, id, flag, notes.
        /// </summary>
        public SnmpTrapEntry(System.Data.Common.DbDataReader dr, SnmpTrapServerModel model)
            : this(n => RepositoryRowReader.GetValue(dr, n))
        {
        }

        public SnmpTrapEntry(string auxiliary, System.Data.Common.DbDataReader dr, SnmpTrapServerModel model)
            : this(dr, model)
        {
            Auxiliary = auxiliary;
        }

        public SnmpTrapEntry(System.Data.DataRow dr, SnmpTrapServerModel model)
            : this(n => RepositoryRowReader.GetValue(dr, n))
        {
        }

        public SnmpTrapEntry(string auxiliary, System.Data.DataRow dr, SnmpTrapServerModel model)
            : this(dr, model)
        {
            Auxiliary = auxiliary;
        }

        private SnmpTrapEntry(Func<string, object> get)
        {
            RepositoryRowReader.ReadBase(this, get);
            Host = get("host") as string;
            TrapOid = get("trapOid") as string;
            Oid = get("oid") as string;
            DataType = (SnmpDataTypes)Convert.ToInt32(get("dataType") ?? 0);
            Value = get("value") as string;
            DateTime = RepositoryRowReader.ToDateTime(get("date"));
        }

        /// <summary>
        /// An entry of a file-system SNMP trap file, in the order SerializeOut writes it.
        /// </summary>
        public SnmpTrapEntry(LogRepository.FileSystem.SNMPTrapFVersion version, BinaryReader br, SnmpTrapServerModel model)
        {
            SerializeIn(br);
        }

        /// <summary>Reads what SerializeOut writes (the trap server sends entries to real-time viewers so).</summary>
        public void SerializeIn(BinaryReader br)
        {
            DateTime = new DateTime(br.ReadInt64());
            Host = br.ReadString();
            TrapOid = br.ReadString();
            Oid = br.ReadString();
            DataType = (SnmpDataTypes)br.ReadInt32();
            Value = br.ReadString();
            Flag = (FlagTypes)br.ReadByte();
            Notes = br.ReadString();
        }

        public SnmpTrapEntry(string auxiliary, LogRepository.FileSystem.SNMPTrapFVersion version, BinaryReader br, SnmpTrapServerModel model)
            : this(version, br, model)
        {
            Auxiliary = auxiliary;
        }

        public void SerializeOut(BinaryWriter bw)
        {
            bw.Write(DateTime.Ticks);
            bw.WriteString(Host);
            bw.WriteString(TrapOid);
            bw.WriteString(Oid);
            bw.Write((int)DataType);
            bw.WriteString(Value);
            bw.Write((byte)Flag);
            bw.WriteString(Notes);
        }

        public override DateTime Date => DateTime;
    }

    [Serializable]
    public class TextLogEntry : BaseEntry
    {
        protected DateTime dt;
        protected string message;
        protected string auxiliary;

        public DateTime DateTime { get => dt; set => dt = value; }
        public override string Message { get => message; set => message = value; }
        /// <summary>
        /// The line (or entry) number in the part of the file read.
        /// </summary>
        public override int Index { get; set; }

        public TextLogEntry() { }

        public TextLogEntry(string message)
        {
            Message = message;
            DateTime = DateTime.Now;
        }

        /// <summary>The row of the text log monitor's default table (its message).</summary>
        public object[] ToRealTimeMonitorRow() => new object[] { Message };

        /// <summary>The entry a "less than" rule reports when no entry matched within the time.</summary>
        public TextLogEntry(TimeSpan timeSpan) : this($"{Resources.LOG_MONITOR_ENTRY_NOT_FOUND_WITHIN} {timeSpan}") { }

        public string Log { get; set; }
        public string Auxiliary { get => auxiliary; set => auxiliary = value; }

        /// <summary>
        /// The entry's host and log together.
        /// </summary>
        public HostLog hostLog
        {
            get => new HostLog(Host, Log);
            set
            {
                Host = value?.Host;
                Log = value?.Log;
            }
        }

        /// <summary>
        /// A row of a text log table: message, date, id, flag, notes; host and log are the table's.
        /// </summary>
        public TextLogEntry(HostLog hostLog, System.Data.Common.DbDataReader dr)
            : this(hostLog, n => RepositoryRowReader.GetValue(dr, n))
        {
        }

        public TextLogEntry(HostLog hostLog, string auxiliary, System.Data.Common.DbDataReader dr)
            : this(hostLog, dr)
        {
            Auxiliary = auxiliary;
        }

        public TextLogEntry(HostLog hostLog, System.Data.DataRow dr)
            : this(hostLog, n => RepositoryRowReader.GetValue(dr, n))
        {
        }

        public TextLogEntry(HostLog hostLog, string auxiliary, System.Data.DataRow dr)
            : this(hostLog, dr)
        {
            Auxiliary = auxiliary;
        }

        private TextLogEntry(HostLog hostLog, Func<string, object> get)
        {
            RepositoryRowReader.ReadBase(this, get);
            Host = hostLog?.Host;
            Log = hostLog?.Log;
            Message = get("message") as string;
            DateTime = RepositoryRowReader.ToDateTime(get("date"));
        }

        /// <summary>
        /// An entry of a file-system text log file, in the order SerializeOut writes it; auxiliary
        /// names the store when it is not the primary one (or is null).
        /// </summary>
        public TextLogEntry(string auxiliary, BinaryReader br)
        {
            Auxiliary = auxiliary;
            DateTime = new DateTime(br.ReadInt64());
            Message = br.ReadString();
            Flag = (FlagTypes)br.ReadByte();
            Notes = br.ReadString();
        }

        public void SerializeOut(BinaryWriter bw)
        {
            bw.Write(DateTime.Ticks);
            bw.WriteString(Message);
            bw.Write((byte)Flag);
            bw.WriteString(Notes);
        }

        public override DateTime Date => DateTime;
    }

    [Serializable]
    public class GraphAuditLogEntry : BaseEntry
    {
        public DateTime DateTime { get; set; }
        public string Log { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public GraphAuditLogTypes Type { get; set; }
        public string CorrelationId { get; set; }
        /// <summary>
        /// The entry's values as the Graph API gave them (JSON), unpacked into columns by type.
        /// </summary>
        public string MetaData { get; set; }
        public string Json { get; set; }
        public string Auxiliary { get; set; }

        public GraphAuditLogEntry() { }

        /// <summary>The entry a "less than" rule reports when no entry matched within the time.</summary>
        public GraphAuditLogEntry(TimeSpan timeSpan)
        {
            DateTime = DateTime.Now;
            Detail = $"{Resources.LOG_MONITOR_ENTRY_NOT_FOUND_WITHIN} {timeSpan}";
            Message = Detail;
        }

        public void SetDateTime(DateTime dateTime) => DateTime = dateTime;

        /// <summary>The string properties of the entry's metadata (the JSON Graph returned), in order.</summary>
        public List<KeyValuePair<string, string>> ListOfKeyValuePairs
        {
            get
            {
                var list = new List<KeyValuePair<string, string>>();
                if (string.IsNullOrEmpty(MetaData))
                    return list;
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(MetaData, "\"(?<key>[^\"]+)\"\\s*:\\s*\"(?<value>[^\"]*)\""))
                    list.Add(new KeyValuePair<string, string>(m.Groups["key"].Value, m.Groups["value"].Value));
                return list;
            }
        }

        /// <summary>The row of the Graph audit log monitor's default table: status, time, each
        /// metadata value, correlation id and message.</summary>
        public object[] ToRow()
        {
            var row = new List<object> { Status, DateTime };
            row.AddRange(ListOfKeyValuePairs.Select(kp => (object)kp.Value));
            row.Add(CorrelationId);
            row.Add(Message);
            return row.ToArray();
        }

        /// <summary>
        /// A row of a Graph audit log table: status, correlationId, metaData, json, date, id, flag,
        /// notes.
        /// </summary>
        public GraphAuditLogEntry(GraphAuditLogTypes type, System.Data.Common.DbDataReader dr)
            : this(type, n => RepositoryRowReader.GetValue(dr, n))
        {
        }

        public GraphAuditLogEntry(string auxiliary, GraphAuditLogTypes type, System.Data.Common.DbDataReader dr)
            : this(type, dr)
        {
            Auxiliary = auxiliary;
        }

        public GraphAuditLogEntry(GraphAuditLogTypes type, System.Data.DataRow dr)
            : this(type, n => RepositoryRowReader.GetValue(dr, n))
        {
        }

        public GraphAuditLogEntry(string auxiliary, GraphAuditLogTypes type, System.Data.DataRow dr)
            : this(type, dr)
        {
            Auxiliary = auxiliary;
        }

        private GraphAuditLogEntry(GraphAuditLogTypes type, Func<string, object> get)
        {
            RepositoryRowReader.ReadBase(this, get);
            Type = type;
            Status = get("status") as string;
            CorrelationId = get("correlationId") as string;
            MetaData = get("metaData") as string;
            Json = get("json") as string;
            DateTime = RepositoryRowReader.ToDateTime(get("date"));
        }

        /// <summary>
        /// An entry of a file-system Graph audit log file, in the order SerializeOut writes it.
        /// </summary>
        public GraphAuditLogEntry(GraphAuditLogTypes type, LogRepository.FileSystem.GLFVersion version, BinaryReader br)
        {
            Type = type;
            DateTime = new DateTime(br.ReadInt64());
            Status = br.ReadString();
            CorrelationId = br.ReadString();
            MetaData = br.ReadString();
            Json = br.ReadString();
            Flag = (FlagTypes)br.ReadByte();
            Notes = br.ReadString();
        }

        public GraphAuditLogEntry(string auxiliary, GraphAuditLogTypes type, LogRepository.FileSystem.GLFVersion version, BinaryReader br)
            : this(type, version, br)
        {
            Auxiliary = auxiliary;
        }

        public void SerializeOut(BinaryWriter bw)
        {
            bw.Write(DateTime.Ticks);
            bw.WriteString(Status);
            bw.WriteString(CorrelationId);
            bw.WriteString(MetaData);
            bw.WriteString(Json);
            bw.Write((byte)Flag);
            bw.WriteString(Notes);
        }

        public override DateTime Date => DateTime;

        /// <summary>
        /// The entry's level from its status: a failed audit or sign-in (a non-zero error code)
        /// is a warning, a risk still at risk or confirmed compromised is critical, anything else
        /// is information.
        /// </summary>
        public XPlatformShared.Level Level
        {
            get
            {
                switch (Type)
                {
                    case GraphAuditLogTypes.SignInAudit:
                        return string.IsNullOrEmpty(Status) || Status == "0" ? XPlatformShared.Level.Info : XPlatformShared.Level.Warning;
                    case GraphAuditLogTypes.RiskEvents:
                        return string.Equals(Status, "atRisk", StringComparison.OrdinalIgnoreCase) || string.Equals(Status, "confirmedCompromised", StringComparison.OrdinalIgnoreCase)
                            ? XPlatformShared.Level.Critical : XPlatformShared.Level.Info;
                    default:
                        return string.Equals(Status, "failure", StringComparison.OrdinalIgnoreCase) ? XPlatformShared.Level.Warning : XPlatformShared.Level.Info;
                }
            }
        }

        /// <summary>
        /// Fills the columns of the log type from the entry's metadata (the JSON Graph returned):
        /// a column takes the string value of the property of its key.
        /// </summary>
        public void LoadMetaDataIntoColumnValues(GraphAuditLogTypes type)
        {
            if (string.IsNullOrEmpty(MetaData))
                return;
            foreach (var column in GraphAuditLogMonitorBaseItemModel.GetDefaultColumns(type).Columns)
            {
                if (string.IsNullOrEmpty(column.Key))
                    continue;
                var match = System.Text.RegularExpressions.Regex.Match(MetaData, "\"" + System.Text.RegularExpressions.Regex.Escape(column.Key) + "\"\\s*:\\s*\"(?<value>[^\"]*)\"");
                if (match.Success)
                    AddColumn(column, match.Groups["value"].Value);
            }
        }
    }

    /// <summary>
    /// Entry counts of an event log by level.
    /// </summary>
    public class EventLogLevelSummary
    {
        public int Error { get; set; }
        public int Warning { get; set; }
        public int Information { get; set; }
        public int SuccessAudit { get; set; }
        public int FailureAudit { get; set; }

        /// <summary>
        /// Information, under its short name.
        /// </summary>
        public int Info { get => Information; set => Information = value; }

        public EventLogLevelSummary() { }

        /// <summary>
        /// From rows (level, count).
        /// </summary>
        public EventLogLevelSummary(System.Data.DataTable dt)
        {
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                int count = Convert.ToInt32(dr[1]);
                switch ((EventLogEntryType)Convert.ToUInt16(dr[0]))
                {
                    case EventLogEntryType.Error: Error += count; break;
                    case EventLogEntryType.Warning: Warning += count; break;
                    case EventLogEntryType.Information: Information += count; break;
                    case EventLogEntryType.SuccessAudit: SuccessAudit += count; break;
                    case EventLogEntryType.FailureAudit: FailureAudit += count; break;
                }
            }
        }

        /// <summary>
        /// Adds another log's counts to these.
        /// </summary>
        public void Add(EventLogLevelSummary summary)
        {
            Error += summary.Error;
            Warning += summary.Warning;
            Information += summary.Information;
            SuccessAudit += summary.SuccessAudit;
            FailureAudit += summary.FailureAudit;
        }
    }

    /// <summary>
    /// Entry counts of a syslog repository by facility.
    /// </summary>
    public class SyslogFacilitySummary
    {
        public Dictionary<Facility, int> Counts { get; } = new Dictionary<Facility, int>();

        private int Get(Facility facility)
        {
            return Counts.TryGetValue(facility, out int count) ? count : 0;
        }

        /// <summary>
        /// The count of each facility, by its name.
        /// </summary>
        public int Kern { get => Get(Facility.Kern); set => Counts[Facility.Kern] = value; }
        public int User { get => Get(Facility.User); set => Counts[Facility.User] = value; }
        public int Mail { get => Get(Facility.Mail); set => Counts[Facility.Mail] = value; }
        public int Daemon { get => Get(Facility.Daemon); set => Counts[Facility.Daemon] = value; }
        public int Auth { get => Get(Facility.Auth); set => Counts[Facility.Auth] = value; }
        public int Syslog { get => Get(Facility.Syslog); set => Counts[Facility.Syslog] = value; }
        public int Lpr { get => Get(Facility.Lpr); set => Counts[Facility.Lpr] = value; }
        public int News { get => Get(Facility.News); set => Counts[Facility.News] = value; }
        public int Uucp { get => Get(Facility.Uucp); set => Counts[Facility.Uucp] = value; }
        public int Clock { get => Get(Facility.Clock); set => Counts[Facility.Clock] = value; }
        public int Auth10 { get => Get(Facility.Auth10); set => Counts[Facility.Auth10] = value; }
        public int Ftp { get => Get(Facility.Ftp); set => Counts[Facility.Ftp] = value; }
        public int Ntp { get => Get(Facility.Ntp); set => Counts[Facility.Ntp] = value; }
        public int Auth13 { get => Get(Facility.Auth13); set => Counts[Facility.Auth13] = value; }
        public int Auth14 { get => Get(Facility.Auth14); set => Counts[Facility.Auth14] = value; }
        public int Clock15 { get => Get(Facility.Clock15); set => Counts[Facility.Clock15] = value; }
        public int Local0 { get => Get(Facility.Local0); set => Counts[Facility.Local0] = value; }
        public int Local1 { get => Get(Facility.Local1); set => Counts[Facility.Local1] = value; }
        public int Local2 { get => Get(Facility.Local2); set => Counts[Facility.Local2] = value; }
        public int Local3 { get => Get(Facility.Local3); set => Counts[Facility.Local3] = value; }
        public int Local4 { get => Get(Facility.Local4); set => Counts[Facility.Local4] = value; }
        public int Local5 { get => Get(Facility.Local5); set => Counts[Facility.Local5] = value; }
        public int Local6 { get => Get(Facility.Local6); set => Counts[Facility.Local6] = value; }
        public int Local7 { get => Get(Facility.Local7); set => Counts[Facility.Local7] = value; }

        /// <summary>
        /// Adds another log's counts to these.
        /// </summary>
        public void Add(SyslogFacilitySummary summary)
        {
            foreach (var kvp in summary.Counts)
                Counts[kvp.Key] = Get(kvp.Key) + kvp.Value;
        }

        public SyslogFacilitySummary() { }

        /// <summary>
        /// From rows (facility, count).
        /// </summary>
        public SyslogFacilitySummary(System.Data.DataTable dt)
        {
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                var facility = (Facility)Convert.ToByte(dr[0]);
                Counts.TryGetValue(facility, out int count);
                Counts[facility] = count + Convert.ToInt32(dr[1]);
            }
        }
    }

    /// <summary>
    /// Entry counts of a syslog repository by priority.
    /// </summary>
    public class SyslogPrioritySummary
    {
        public Dictionary<Priority, int> Counts { get; } = new Dictionary<Priority, int>();

        private int Get(Priority priority)
        {
            return Counts.TryGetValue(priority, out int count) ? count : 0;
        }

        /// <summary>
        /// The count of each priority, by its name.
        /// </summary>
        public int Emerg { get => Get(Priority.Emerg); set => Counts[Priority.Emerg] = value; }
        public int Alert { get => Get(Priority.Alert); set => Counts[Priority.Alert] = value; }
        public int Crit { get => Get(Priority.Crit); set => Counts[Priority.Crit] = value; }
        public int Error { get => Get(Priority.Error); set => Counts[Priority.Error] = value; }
        public int Warning { get => Get(Priority.Warning); set => Counts[Priority.Warning] = value; }
        public int Notice { get => Get(Priority.Notice); set => Counts[Priority.Notice] = value; }
        public int Info { get => Get(Priority.Info); set => Counts[Priority.Info] = value; }
        public int Debug { get => Get(Priority.Debug); set => Counts[Priority.Debug] = value; }

        /// <summary>
        /// Adds another log's counts to these.
        /// </summary>
        public void Add(SyslogPrioritySummary summary)
        {
            foreach (var kvp in summary.Counts)
                Counts[kvp.Key] = Get(kvp.Key) + kvp.Value;
        }

        public SyslogPrioritySummary() { }

        /// <summary>
        /// From rows (priority, count).
        /// </summary>
        public SyslogPrioritySummary(System.Data.DataTable dt)
        {
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                var priority = (Priority)Convert.ToByte(dr[0]);
                Counts.TryGetValue(priority, out int count);
                Counts[priority] = count + Convert.ToInt32(dr[1]);
            }
        }
    }

    /// <summary>
    /// An event source and id, and how often it occurred.
    /// </summary>
    public class SourceIdentifier
    {
        public string Source { get; set; }
        public uint EventIdentifier { get; set; }
        public int Count { get; set; }
        public string Host { get; set; }
        public string Log { get; set; }

        public SourceIdentifier() { }

        public SourceIdentifier(string host, string log, string source, int eventIdentifier, int count)
        {
            Host = host;
            Log = log;
            Source = source;
            EventIdentifier = (uint)eventIdentifier;
            Count = count;
        }

        /// <summary>
        /// From a row (source, eventId, count) of a host's log.
        /// </summary>
        public SourceIdentifier(string host, string log, System.Data.DataRow dr)
        {
            Host = host;
            Log = log;
            Source = dr[0] is DBNull ? null : Convert.ToString(dr[0]);
            EventIdentifier = Convert.ToUInt32(dr[1]);
            Count = Convert.ToInt32(dr[2]);
        }
    }

    /// <summary>
    /// How often an event id occurred at one level.
    /// </summary>
    public class LevelEventIdCountModel
    {
        public EventLogEntryType Level { get; set; }
        public uint EventIdentifier { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Count as a percentage of the largest count of the summary.
        /// </summary>
        public int Gauge { get; set; }

        /// <summary>
        /// The cells of the summary table: level (image), level, event id, count, gauge.
        /// </summary>
        public object[] ToRow()
        {
            return new object[] { Level, Level.ToString(), EventIdentifier, Count, Gauge };
        }

        public LevelEventIdCountModel() { }

        /// <summary>
        /// From a row (level, eventId, count).
        /// </summary>
        public LevelEventIdCountModel(System.Data.DataRow dr)
        {
            Level = (EventLogEntryType)Convert.ToUInt16(dr[0]);
            EventIdentifier = Convert.ToUInt32(dr[1]);
            Count = Convert.ToInt32(dr[2]);
        }
    }

    /// <summary>
    /// Size and date range of a repository table.
    /// </summary>
    public class TableMetaDataModel
    {
        public string Name { get; set; }
        public long RowCount { get; set; }
        public ulong Size { get; set; }
        public DateTime? Oldest { get; set; }
        public DateTime? Latest { get; set; }
        /// <summary>
        /// The table (or index) the values are of, its oldest and latest entry, the entry count
        /// and the data and index sizes in bytes, as the log repositories report them.
        /// </summary>
        public string Table { get; set; }
        public DateTime? OldestDT { get; set; }
        public DateTime? LatestDT { get; set; }
        public uint NumberOfEntries { get; set; }
        public ulong DataSize { get; set; }
        public ulong IndexSize { get; set; }

        /// <summary>
        /// Adds another table's counts and sizes and widens the date range to cover it.
        /// </summary>
        public void Add(TableMetaDataModel model)
        {
            if (model == null)
                return;
            NumberOfEntries += model.NumberOfEntries;
            DataSize += model.DataSize;
            IndexSize += model.IndexSize;
            if (model.OldestDT != null && model.OldestDT.Value.Ticks > 0 && (OldestDT == null || OldestDT.Value.Ticks == 0 || model.OldestDT < OldestDT))
                OldestDT = model.OldestDT;
            if (model.LatestDT != null && (LatestDT == null || model.LatestDT > LatestDT))
                LatestDT = model.LatestDT;
        }
    }

    /// <summary>
    /// A column of a log or report table.
    /// </summary>
    [Serializable]
    public class ColumnModel : BaseModel
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public DataTableDataTypes DataType { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// The longest text the column's database column takes (its varchar length).
        /// </summary>
        public int MaxLength { get; set; } = 255;
        /// <summary>
        /// The column's database column is indexed.
        /// </summary>
        public bool Index { get; set; }

        public ColumnModel() { }
        public ColumnModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// A column named by its key.
        /// </summary>
        public ColumnModel(string key, DataTableDataTypes dataType, bool enabled)
        {
            Key = key;
            Name = key;
            DataType = dataType;
            Enabled = enabled;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Key = br.ReadString();
            Name = br.ReadString();
            DataType = (DataTableDataTypes)br.ReadByte();
            Enabled = br.ReadBoolean();
            MaxLength = br.ReadInt32();
            Index = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Key);
            bw.WriteString(Name);
            bw.Write((byte)DataType);
            bw.Write(Enabled);
            bw.Write(MaxLength);
            bw.Write(Index);
        }
    }

    /// <summary>
    /// Runs a filter over entries of one log type.
    /// </summary>
    public class FilterExecuter<T> where T : BaseEntry
    {
        public FilterExecuter(FilterModel filterModel)
        {
            FilterModel = filterModel;
        }

        public FilterModel FilterModel { get; }

        /// <summary>The filter, as the reports name it.</summary>
        public FilterModel Model => FilterModel;

        /// <summary>The matches the filter's frequency rule holds back, when it has one.</summary>
        public FrequencyRuleCache<T> Cache { get; set; }

        /// <summary>
        /// True when the entry passes the filter: a simple filter when it meets one of the criteria
        /// models, a complex filter when its tree of criteria holds (read left to right, each child
        /// joined to the result so far by its Logical, an IsEndOfGroup group only closing a
        /// bracket). Criteria that do not apply to the entry's log type are left out; a filter
        /// without criteria passes every entry, no filter none.
        /// </summary>
        public bool IsMatch(T entry)
        {
            if (FilterModel == null)
                return false;
            var typeModel = (FilterModel.TypeModel as BaseSubTypeFilterModel)?.TypeModel ?? FilterModel.TypeModel;
            if (typeModel is BaseComplexFilterModel complex)
                return IsMatch(complex.Group, entry) ?? true;
            if (typeModel is EventLogSimpleFilterModel simple && simple.CriteriaModels.Any())
                return entry is CBEventLogEntry e && simple.CriteriaModels.Any(c => IsMatch(c, e));
            return true;
        }

        private static bool? IsMatch(CriteriaGroup group, T entry)
        {
            bool? result = null;
            foreach (var child in group.Children)
            {
                bool? match = null;
                if (child is CriteriaGroup g && !g.IsEndOfGroup)
                    match = IsMatch(g, entry);
                else if (child is Criteria c)
                    match = IsMatch(c, entry);
                if (!match.HasValue)
                    continue;
                if (child.Not)
                    match = !match.Value;
                if (!result.HasValue)
                    result = match;
                else if (string.Equals(child.Logical, "OR", StringComparison.OrdinalIgnoreCase))
                    result = result.Value || match.Value;
                else
                    result = result.Value && match.Value;
            }
            return result;
        }

        /// <summary>Tests one criterion; null when it does not apply to the entry.</summary>
        private static bool? IsMatch(Criteria c, T entry)
        {
            switch (c.CriteriaType)
            {
                case CriteriaType.Message:
                case CriteriaType.TextLogPattern:
                    return IsMatch(c, entry.Message, c.Value);
                case CriteriaType.LogName:
                    var log = (entry as CBEventLogEntry)?.Log ?? (entry as TextLogEntry)?.Log ?? (entry as GraphAuditLogEntry)?.Log;
                    return log == null ? (bool?)null : IsMatch(c, log, c.Value);
                case CriteriaType.EventLogEventId:
                    return entry is CBEventLogEntry id ? IsMatch(c, id.EventIdentifier.ToString(), c.Value) : (bool?)null;
                case CriteriaType.EventLogSeverity:
                    // The value holds the levels as flags (Error 1, Warning 2, Information 4, ...).
                    return entry is CBEventLogEntry level ? ((int)level.Level & c.IntValue) != 0 : (bool?)null;
                case CriteriaType.EventLogMessageToken:
                    return entry is CBEventLogEntry token ? IsMatch(c, GetMessageToken(token.Message, c.GenericPropertyModel), c.GenericPropertyModel.Value) : (bool?)null;
                case CriteriaType.SyslogSeverity:
                    return entry is SyslogEntry severity ? c.ByteValues.Contains((byte)severity.Priority) : (bool?)null;
                case CriteriaType.Facility:
                    return entry is SyslogEntry facility ? (int)facility.Facility == c.IntValue : (bool?)null;
                case CriteriaType.GraphAuditLogLogResult:
                    return entry is GraphAuditLogEntry result ? IsMatch(c, result.Status, c.Value) : (bool?)null;
                default:
                    return null;
            }
        }

        /// <summary>Compares a value of the entry with the criterion's, through its operand.</summary>
        private static bool IsMatch(Criteria c, string value, string expected)
        {
            if (value == null)
                return false;
            expected = expected ?? string.Empty;
            var negated = c.Operand == BaseCriteria.DOES_NOT_CONTAIN || c.Operand == "!=" || c.Operand == "<>";
            if (c.UseRegEx)
                return Regex.IsMatch(value, expected, c.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase) != negated;
            var comparison = c.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (c.Operand == BaseCriteria.CONTAINS || c.Operand == BaseCriteria.DOES_NOT_CONTAIN)
                return value.IndexOf(expected, comparison) >= 0 != negated;
            return string.Equals(value, expected, comparison) != negated;
        }

        /// <summary>
        /// The value of a field of an event log message ("Account Name:  SYSTEM"), looked up under
        /// its section ("New Logon:") when the property names one.
        /// </summary>
        private static string GetMessageToken(string message, GenericPropertyModel property)
        {
            if (message == null || string.IsNullOrEmpty(property.Name))
                return null;
            var start = string.IsNullOrEmpty(property.Group) ? 0 : message.IndexOf(property.Group + ":", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return null;
            var match = Regex.Match(message.Substring(start), "^\\s*" + Regex.Escape(property.Name) + ":[ \\t]*(.*?)\\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// An event log entry meets a simple filter's criteria model when its level is one of those
        /// checked (any, when none is) and its event id, source and user are among those listed
        /// (comma separated; a list left empty takes any), or, with Exclude, among none of them.
        /// </summary>
        private static bool IsMatch(EventLogFilterCriteriaModel c, CBEventLogEntry e)
        {
            var levels = (c.Error ? EventLogEntryType.Error : 0) | (c.Warning ? EventLogEntryType.Warning : 0) | (c.Info ? EventLogEntryType.Information : 0)
                | (c.SuccessAudit ? EventLogEntryType.SuccessAudit : 0) | (c.FailureAudit ? EventLogEntryType.FailureAudit : 0);
            if (levels != 0 && (levels & e.Level) == 0)
                return false;
            var exclude = c.Visibility == FilterVisibiliyTypes.Exclude;
            return IsListed(c.Events, e.EventIdentifier.ToString(), exclude) && IsListed(c.Sources, e.Source, exclude) && IsListed(c.Users, e.User, exclude);
        }

        private static bool IsListed(string list, string value, bool exclude)
        {
            var items = (list ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(i => i.Trim()).Where(i => i.Length > 0).ToList();
            if (items.Count == 0)
                return true;
            return items.Contains(value ?? string.Empty, StringComparer.OrdinalIgnoreCase) != exclude;
        }
    }

    /// <summary>
    /// An event log of a host and how it is cleared or backed up: application logs (those with
    /// an owning provider) go through the event log session, the classic logs through WMI.
    /// </summary>
    [Serializable]
    public class EventLogBaseItemModel : NameItemModel
    {
        public bool IsApplicationLog { get; set; }

        public EventLogBaseItemModel() { }
        public EventLogBaseItemModel(string name) : base(name) { }
        public EventLogBaseItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            IsApplicationLog = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(IsApplicationLog);
        }
    }

    [Serializable]
    public class EventLogBackupItemModel : EventLogBaseItemModel
    {
        /// <summary>Where the backups go.</summary>
        public string DirectoryName { get; set; }
        /// <summary>Clear the log after the backup (consolidating it first when a consolidation template reads it).</summary>
        public bool Clear { get; set; }
        public bool Backup { get; set; } = true;
        public bool Compress { get; set; }
        public bool Encrypt { get; set; }
        public string EncryptKey { get; set; }
        public bool Sign { get; set; }
        public string SignCertificate { get; set; }
        public string SignCertificatePassword { get; set; }
        public bool TargetDeleteFiles { get; set; }
        public ushort TargetMaxDays { get; set; }

        public EventLogBackupItemModel() { }
        public EventLogBackupItemModel(string name) : base(name) { }
        public EventLogBackupItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DirectoryName = br.ReadString();
            Clear = br.ReadBoolean();
            Backup = br.ReadBoolean();
            Compress = br.ReadBoolean();
            Encrypt = br.ReadBoolean();
            EncryptKey = br.ReadString();
            Sign = br.ReadBoolean();
            SignCertificate = br.ReadString();
            SignCertificatePassword = br.ReadString();
            TargetDeleteFiles = br.ReadBoolean();
            TargetMaxDays = br.ReadUInt16();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(DirectoryName);
            bw.Write(Clear);
            bw.Write(Backup);
            bw.Write(Compress);
            bw.Write(Encrypt);
            bw.WriteString(EncryptKey);
            bw.Write(Sign);
            bw.WriteString(SignCertificate);
            bw.WriteString(SignCertificatePassword);
            bw.Write(TargetDeleteFiles);
            bw.Write(TargetMaxDays);
        }
    }
}
