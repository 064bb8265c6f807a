using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The log repository object (service object 7A738BDE...).
    /// </summary>
    public interface ILogRepositoryObject
    {
    }

    /// <summary>
    /// The audits object (service object 0785A26D...).
    /// </summary>
    public interface IAuditsObject
    {
    }

    /// <summary>
    /// The data providers object (service object C76BED8F...).
    /// </summary>
    public interface IDataProvidersObject
    {
    }

    /// <summary>
    /// A template or item model that splits log entries into columns (its ColumnsModel).
    /// </summary>
    public interface IColumnsModel
    {
        ColumnsModel ColumnsModel { get; }
    }

    /// <summary>
    /// What a data provider is used for. A provider that lost its role to another one gets
    /// Unassigned (None); the older DataProviders.dat marks such providers Required (a displaced
    /// Primary or Archive) or Optional (a displaced History).
    /// </summary>
    public enum DataProviderRoleTypes : byte
    {
        None = 0,
        Primary = 1,
        Archive = 2,
        History = 3,
        Audit = 4,
        Required = 5,
        Optional = 6,
        Reporting = 7,

        Unassigned = None,
        Undefined = None,
        LogRepository = Primary,
        ArchiveLogRepository = Archive,
        AuxilaryLogRepository = Optional,
    }

    /// <summary>
    /// One log in a data provider: its provider, log type, host and log name.
    /// </summary>
    [Serializable]
    public class LogRepositoryLogModel : BaseModel
    {
        public uint DataProviderId { get; set; }
        public LogTypes LogType { get; set; }
        public string Host { get; set; }
        public string Log { get; set; }

        public LogRepositoryLogModel() { }
        public LogRepositoryLogModel(BinaryReader br) : base(br) { }

        public LogRepositoryLogModel(uint dataProviderId, LogTypes logType, string host, string log)
        {
            DataProviderId = dataProviderId;
            LogType = logType;
            Host = host;
            Log = log;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DataProviderId = br.ReadUInt32();
            LogType = (LogTypes)br.ReadByte();
            Host = br.ReadString();
            Log = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(DataProviderId);
            bw.Write((byte)LogType);
            bw.WriteString(Host);
            bw.WriteString(Log);
        }

        public override string ToString()
        {
            return Host + " | " + Log;
        }
    }

    /// <summary>
    /// How a log viewer pages: by a number of days per page or a number of entries per page.
    /// </summary>
    public enum LogViewerPageTypes : byte
    {
        Days = 0,
        Entries = 1,
        LastXEntries = 2,
        Navigate = 3,

        DaysPerPage = Days,
        DAYS_PER_PAGE = Days,
        DATE = Days,
        TableEntries = Days,
        ENTRIES_PER_PAGE = Entries,
        XEntriesPerPage = Entries,
        TextLog = Entries,
        ALL_ROWS_LOADED = LastXEntries,
        NAVIGATE = Navigate,
    }

    /// <summary>
    /// The state a read response reports; every reader sets ReadComplete when its page is read.
    /// </summary>
    public enum LogReaderStates : byte
    {
        None = 0,
        ReadComplete = 1,

        READING_COMPLETE = ReadComplete,
        READ_COMPLETED = ReadComplete,
        Complete = ReadComplete,
        COMPLETE = ReadComplete,
        Completed = ReadComplete,
        DONE = ReadComplete,
        Eof = ReadComplete,
        Idle = ReadComplete,
        Reading = ReadComplete,
        ReadingForward = ReadComplete,
        Success = ReadComplete,
        GotData = ReadComplete,
    }

    /// <summary>
    /// What a log viewer asks for: the page kind, the page size (days or entries), the page to
    /// move to (a page for days, an entry position for entries), an optional start day, whether
    /// an empty page advances to older entries, and an optional filter.
    /// </summary>
    [Serializable]
    public class BaseLogReaderParams : BaseModel
    {
        public LogViewerPageTypes PageType { get; set; }
        public int XPerPage { get; set; } = 1;
        public int MoveToPage { get; set; } = 1;
        public DateTime? StartDate { get; set; }
        public bool AutoAdvance { get; set; }

        public BaseLogReaderParams() { }
        public BaseLogReaderParams(BinaryReader br) : base(br) { }

        /// <summary>
        /// Adds the paging values to kvps (for a log line).
        /// </summary>
        public virtual void AddKvps(Dictionary<string, object> kvps)
        {
            kvps[nameof(PageType)] = PageType;
            kvps[nameof(XPerPage)] = XPerPage;
            kvps[nameof(MoveToPage)] = MoveToPage;
            if (StartDate != null)
                kvps[nameof(StartDate)] = StartDate;
            kvps[nameof(AutoAdvance)] = AutoAdvance;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            PageType = (LogViewerPageTypes)br.ReadByte();
            XPerPage = br.ReadInt32();
            MoveToPage = br.ReadInt32();
            StartDate = br.ReadNullableDateTime();
            AutoAdvance = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)PageType);
            bw.Write(XPerPage);
            bw.Write(MoveToPage);
            bw.WriteNullableDateTime(StartDate);
            bw.Write(AutoAdvance);
        }

        public override string ToString()
        {
            var kvps = new Dictionary<string, object>();
            AddKvps(kvps);
            return string.Join(", ", kvps.Select(kvp => kvp.Key + ": " + kvp.Value));
        }
    }

    /// <summary>
    /// Reader parameters with the level check boxes and a filter.
    /// </summary>
    [Serializable]
    public class ReaderParams : BaseLogReaderParams
    {
        public const long TICKS_PER_DAY = TimeSpan.TicksPerDay;

        public bool ShowInfo { get; set; }
        public bool ShowWarning { get; set; }
        public bool ShowCritical { get; set; }
        public FilterModel FilterModel { get; set; }

        public ReaderParams() { }
        public ReaderParams(BinaryReader br) : base(br) { }

        public override void AddKvps(Dictionary<string, object> kvps)
        {
            base.AddKvps(kvps);
            kvps[nameof(ShowInfo)] = ShowInfo;
            kvps[nameof(ShowWarning)] = ShowWarning;
            kvps[nameof(ShowCritical)] = ShowCritical;
            if (FilterModel != null)
                kvps[nameof(FilterModel)] = FilterModel;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ShowInfo = br.ReadBoolean();
            ShowWarning = br.ReadBoolean();
            ShowCritical = br.ReadBoolean();
            FilterModel = (FilterModel)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ShowInfo);
            bw.Write(ShowWarning);
            bw.Write(ShowCritical);
            bw.WriteNullableSerializable(FilterModel);
        }
    }

    /// <summary>
    /// Event log reader parameters: the audit levels as well.
    /// </summary>
    [Serializable]
    public class EventLogReaderParams : ReaderParams
    {
        public bool ShowSuccessAudit { get; set; }
        public bool ShowFailureAudit { get; set; }

        public EventLogReaderParams() { }
        public EventLogReaderParams(BinaryReader br) : base(br) { }

        public override void AddKvps(Dictionary<string, object> kvps)
        {
            base.AddKvps(kvps);
            kvps[nameof(ShowSuccessAudit)] = ShowSuccessAudit;
            kvps[nameof(ShowFailureAudit)] = ShowFailureAudit;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ShowSuccessAudit = br.ReadBoolean();
            ShowFailureAudit = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ShowSuccessAudit);
            bw.Write(ShowFailureAudit);
        }
    }

    [Serializable]
    public class TextLogReaderParams : ReaderParams
    {
        public TextLogReaderParams() { }
        public TextLogReaderParams(BinaryReader br) : base(br) { }
    }

    [Serializable]
    public class SnmpTrapReaderParams : ReaderParams
    {
        public SnmpTrapReaderParams() { }
        public SnmpTrapReaderParams(BinaryReader br) : base(br) { }
    }

    [Serializable]
    public class GraphAuditLogReaderParams : ReaderParams
    {
        public GraphAuditLogReaderParams() { }
        public GraphAuditLogReaderParams(BinaryReader br) : base(br) { }
    }

    [Serializable]
    public class HashCheckReaderParams : ReaderParams
    {
        public HashCheckReaderParams() { }
        public HashCheckReaderParams(BinaryReader br) : base(br) { }
    }

    /// <summary>
    /// History reader parameters: the result levels of a monitor run.
    /// </summary>
    [Serializable]
    public class HistoryReaderParams : ReaderParams
    {
        public bool ShowDebug { get; set; }
        public bool ShowNotice { get; set; }
        public bool ShowError { get; set; }

        public HistoryReaderParams() { }
        public HistoryReaderParams(BinaryReader br) : base(br) { }

        public override void AddKvps(Dictionary<string, object> kvps)
        {
            base.AddKvps(kvps);
            kvps[nameof(ShowDebug)] = ShowDebug;
            kvps[nameof(ShowNotice)] = ShowNotice;
            kvps[nameof(ShowError)] = ShowError;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ShowDebug = br.ReadBoolean();
            ShowNotice = br.ReadBoolean();
            ShowError = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ShowDebug);
            bw.Write(ShowNotice);
            bw.Write(ShowError);
        }
    }

    /// <summary>
    /// Audit reader parameters: the table filter of the audit view.
    /// </summary>
    [Serializable]
    public class AuditReaderParams : BaseLogReaderParams
    {
        public DataTableFilterModel FilterModel { get; set; }

        public AuditReaderParams() { }
        public AuditReaderParams(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FilterModel = (DataTableFilterModel)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableSerializable(FilterModel);
        }
    }

    /// <summary>
    /// What a log read returns besides its rows: the page read (positions for entries, dates for
    /// days), the totals, and the error when the read failed.
    /// </summary>
    [Serializable]
    public class BaseReadResponse : BaseModel
    {
        public LogReaderStates State { get; set; }
        public int LatestPosition { get; set; }
        public int OldestPosition { get; set; }
        public DateTime PageLatestDT { get; set; }
        public DateTime PageOldestDT { get; set; }
        public ushort CurrentPage { get; set; }
        public ushort TotalPages { get; set; }
        public bool Clear { get; set; }
        public bool AutoAdvance { get; set; }
        public int TotalEntryCount { get; set; }
        public int FilteredCount { get; set; }
        /// <summary>
        /// The message of the exception that ended the read, or null.
        /// </summary>
        public string Error { get; set; }

        public BaseReadResponse() { }
        public BaseReadResponse(Exception e)
        {
            Error = e?.Message;
        }
        public BaseReadResponse(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            State = (LogReaderStates)br.ReadByte();
            LatestPosition = br.ReadInt32();
            OldestPosition = br.ReadInt32();
            PageLatestDT = br.ReadDateTime();
            PageOldestDT = br.ReadDateTime();
            CurrentPage = br.ReadUInt16();
            TotalPages = br.ReadUInt16();
            Clear = br.ReadBoolean();
            AutoAdvance = br.ReadBoolean();
            TotalEntryCount = br.ReadInt32();
            FilteredCount = br.ReadInt32();
            Error = br.ReadBoolean() ? br.ReadString() : null;
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)State);
            bw.Write(LatestPosition);
            bw.Write(OldestPosition);
            bw.Write(PageLatestDT);
            bw.Write(PageOldestDT);
            bw.Write(CurrentPage);
            bw.Write(TotalPages);
            bw.Write(Clear);
            bw.Write(AutoAdvance);
            bw.Write(TotalEntryCount);
            bw.Write(FilteredCount);
            bw.Write(Error != null);
            if (Error != null)
                bw.Write(Error);
        }
    }

    /// <summary>
    /// A read response whose rows come as a table.
    /// </summary>
    [Serializable]
    public class TableReadResponse : BaseReadResponse
    {
        public DataTableEx DataTable { get; set; }

        public TableReadResponse() { }
        public TableReadResponse(Exception e) : base(e) { }
        public TableReadResponse(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DataTable = br.ReadBoolean() ? new DataTableEx(br) : null;
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableDataTable(DataTable);
        }
    }

    /// <summary>
    /// A read response whose rows are the entries themselves. The entries are not written to the
    /// wire: the object interface returns tables (TableReadResponse); these responses serve the
    /// service's own reports.
    /// </summary>
    [Serializable]
    public class RepositoryReadResponse<T> : BaseReadResponse
    {
        public List<T> Items { get; set; } = new List<T>();

        public RepositoryReadResponse() { }
        public RepositoryReadResponse(Exception e) : base(e) { }
    }

    [Serializable]
    public class EventLogRepositoryReadResponse : RepositoryReadResponse<CBEventLogEntry>
    {
        public EventLogRepositoryReadResponse() { }
        public EventLogRepositoryReadResponse(Exception e) : base(e) { }
    }

    [Serializable]
    public class SyslogRepositoryReadResponse : RepositoryReadResponse<SyslogEntry>
    {
        public SyslogRepositoryReadResponse() { }
        public SyslogRepositoryReadResponse(Exception e) : base(e) { }
    }

    [Serializable]
    public class TextLogRepositoryReadResponse : RepositoryReadResponse<TextLogEntry>
    {
        public TextLogRepositoryReadResponse() { }
        public TextLogRepositoryReadResponse(Exception e) : base(e) { }
    }

    [Serializable]
    public class GraphAuditLogRepositoryReadResponse : RepositoryReadResponse<GraphAuditLogEntry>
    {
        public GraphAuditLogRepositoryReadResponse() { }
        public GraphAuditLogRepositoryReadResponse(Exception e) : base(e) { }
    }

    [Serializable]
    public class SnmpTrapRepositoryReadResponse : RepositoryReadResponse<SnmpTrapEntry>
    {
        public SnmpTrapRepositoryReadResponse() { }
        public SnmpTrapRepositoryReadResponse(Exception e) : base(e) { }
    }

    [Serializable]
    public class HashCheckRepositoryReadResponse : RepositoryReadResponse<HashCheckEntry>
    {
        public HashCheckRepositoryReadResponse() { }
        public HashCheckRepositoryReadResponse(Exception e) : base(e) { }
    }

    /// <summary>
    /// A page of the audit table.
    /// </summary>
    [Serializable]
    public class AuditReadResponse : BaseReadResponse
    {
        public List<AuditItemModel> Rows { get; set; } = new List<AuditItemModel>();

        public AuditReadResponse() { }
        public AuditReadResponse(Exception e) : base(e) { }
        public AuditReadResponse(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Rows = new List<AuditItemModel>();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
                Rows.Add(new AuditItemModel(br));
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Rows.Count);
            foreach (var row in Rows)
                row.SerializeOut(bw);
        }
    }

    /// <summary>
    /// The logs a data provider holds: by host key, the log names of that host (Index), or, for
    /// logs with one log per host (syslog, SNMP traps), the host keys and the fixed log name.
    /// </summary>
    [Serializable]
    public class LogIndexModel : BaseModel
    {
        public Dictionary<string, List<string>> Index { get; set; } = new Dictionary<string, List<string>>();
        public List<string> Hosts { get; set; } = new List<string>();
        public string Log { get; set; }

        public LogIndexModel() { }
        public LogIndexModel(BinaryReader br) : base(br) { }

        public LogIndexModel(Dictionary<string, List<string>> index)
        {
            Index = index ?? new Dictionary<string, List<string>>();
        }

        public LogIndexModel(List<string> hosts, string log)
        {
            Hosts = hosts ?? new List<string>();
            Log = log;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Index = new Dictionary<string, List<string>>();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
                Index.Add(br.ReadString(), br.ReadStrings().ToList());
            Hosts = br.ReadStrings().ToList();
            Log = br.ReadBoolean() ? br.ReadString() : null;
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Index.Count);
            foreach (var kvp in Index)
            {
                bw.WriteString(kvp.Key);
                bw.Write(kvp.Value.ToArray());
            }
            bw.Write(Hosts.ToArray());
            bw.Write(Log != null);
            if (Log != null)
                bw.Write(Log);
        }
    }

    /// <summary>
    /// Descriptive values of a data provider (version, database, size, counts) for display.
    /// </summary>
    [Serializable]
    public class MetaDataModel : BaseModel
    {
        public uint Id { get; set; }
        public string Name { get; set; }
        public Dictionary<string, object> MetaData { get; set; } = new Dictionary<string, object>();

        public MetaDataModel() { }
        public MetaDataModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Id = br.ReadUInt32();
            Name = br.ReadBoolean() ? br.ReadString() : null;
            MetaData = new Dictionary<string, object>();
            MetaData.SerializeIn(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Id);
            bw.Write(Name != null);
            if (Name != null)
                bw.Write(Name);
            MetaData.SerializeOut(bw);
        }
    }

    /// <summary>
    /// A name and a value, as one row of a result list.
    /// </summary>
    [Serializable]
    public class MetaDataRow
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public MetaDataRow() { }

        public MetaDataRow(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            return Name + ": " + Value;
        }
    }

    /// <summary>
    /// A host and one of its logs.
    /// </summary>
    [Serializable]
    public class HostLog
    {
        public string Host { get; set; }
        public string Log { get; set; }

        public HostLog() { }

        public HostLog(string host, string log)
        {
            Host = host;
            Log = log;
        }

        public override string ToString()
        {
            return Host + "\\" + Log;
        }
    }

    /// <summary>
    /// Where an audit entry came from.
    /// </summary>
    public enum AuditExecutableTypes : byte
    {
        Monitor = 0,
        ExecutableMonitor = 1,
    }

    /// <summary>
    /// Where an audit entry stands: Open, Assigned or Pending until someone resolves it.
    /// </summary>
    public enum AuditStateTypes : byte
    {
        Open = 0,
        Assigned = 1,
        Pending = 2,
        Resolved = 3,
    }

    /// <summary>
    /// One audit entry: a monitor run that has to be looked at, who it is assigned to and by when.
    /// </summary>
    [Serializable]
    public class AuditItemModel : BaseModel
    {
        public int Id { get; set; }
        public AuditExecutableTypes ObjectType { get; set; }
        public uint ExecutableId { get; set; }
        public uint HostId { get; set; }
        public string Name { get; set; }
        public string ExecutedBy { get; set; }
        public ResultState? ResultState { get; set; }
        public string Message { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string AssignedTo { get; set; }
        public DateTime? DateDue { get; set; }
        public AuditStateTypes AuditState { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string UpdatedBy { get; set; }

        public AuditItemModel() { }
        public AuditItemModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// A row of the audit table.
        /// </summary>
        public AuditItemModel(DataRow dr)
        {
            Id = Convert.ToInt32(dr["id"]);
            ObjectType = (AuditExecutableTypes)Convert.ToByte(dr["object_type"]);
            ExecutableId = Convert.ToUInt32(dr["executable_id"]);
            HostId = Convert.ToUInt32(dr["host_id"]);
            Name = dr["name"] as string;
            ExecutedBy = dr["executed_by"] as string;
            ResultState = dr["result_state"] is DBNull ? (ResultState?)null : (ResultState)Convert.ToByte(dr["result_state"]);
            Message = dr["message"] as string;
            StartTime = dr["start_time"] is DBNull ? (DateTime?)null : RepositoryRowReader.ToDateTime(dr["start_time"]);
            EndTime = dr["end_time"] is DBNull ? (DateTime?)null : RepositoryRowReader.ToDateTime(dr["end_time"]);
            AssignedTo = dr["assigned_to"] as string;
            DateDue = dr["date_due"] is DBNull ? (DateTime?)null : RepositoryRowReader.ToDateTime(dr["date_due"]);
            AuditState = (AuditStateTypes)Convert.ToByte(dr["audit_state"]);
            CreatedAt = RepositoryRowReader.ToDateTime(dr["date"]);
            CreatedBy = dr["created_by"] as string;
            UpdatedAt = RepositoryRowReader.ToDateTime(dr["updated_at"]);
            UpdatedBy = dr["updated_by"] as string;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Id = br.ReadInt32();
            ObjectType = (AuditExecutableTypes)br.ReadByte();
            ExecutableId = br.ReadUInt32();
            HostId = br.ReadUInt32();
            Name = br.ReadString();
            ExecutedBy = br.ReadString();
            ResultState = (ResultState?)br.ReadNullableByte();
            Message = br.ReadString();
            StartTime = br.ReadNullableDateTime();
            EndTime = br.ReadNullableDateTime();
            AssignedTo = br.ReadString();
            DateDue = br.ReadNullableDateTime();
            AuditState = (AuditStateTypes)br.ReadByte();
            CreatedAt = br.ReadDateTime();
            CreatedBy = br.ReadString();
            UpdatedAt = br.ReadDateTime();
            UpdatedBy = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Id);
            bw.Write((byte)ObjectType);
            bw.Write(ExecutableId);
            bw.Write(HostId);
            bw.WriteString(Name);
            bw.WriteString(ExecutedBy);
            bw.Write((byte?)ResultState);
            bw.WriteString(Message);
            bw.WriteNullableDateTime(StartTime);
            bw.WriteNullableDateTime(EndTime);
            bw.WriteString(AssignedTo);
            bw.WriteNullableDateTime(DateDue);
            bw.Write((byte)AuditState);
            bw.Write(CreatedAt);
            bw.WriteString(CreatedBy);
            bw.Write(UpdatedAt);
            bw.WriteString(UpdatedBy);
        }
    }

    /// <summary>
    /// A comment on an audit entry.
    /// </summary>
    [Serializable]
    public class AuditCommentModel : BaseModel
    {
        public int Id { get; set; }
        public int AuditId { get; set; }
        public string Comment { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string UpdatedBy { get; set; }

        public AuditCommentModel() { }
        public AuditCommentModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// A row of the audit comments table.
        /// </summary>
        public AuditCommentModel(DataRow dr)
        {
            Id = Convert.ToInt32(dr["id"]);
            AuditId = Convert.ToInt32(dr["audit_id"]);
            Comment = dr["comment"] as string;
            CreatedAt = RepositoryRowReader.ToDateTime(dr["date"]);
            CreatedBy = dr["created_by"] as string;
            UpdatedAt = RepositoryRowReader.ToDateTime(dr["updated_at"]);
            UpdatedBy = dr["updated_by"] as string;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Id = br.ReadInt32();
            AuditId = br.ReadInt32();
            Comment = br.ReadString();
            CreatedAt = br.ReadDateTime();
            CreatedBy = br.ReadString();
            UpdatedAt = br.ReadDateTime();
            UpdatedBy = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Id);
            bw.Write(AuditId);
            bw.WriteString(Comment);
            bw.Write(CreatedAt);
            bw.WriteString(CreatedBy);
            bw.Write(UpdatedAt);
            bw.WriteString(UpdatedBy);
        }
    }

    /// <summary>
    /// What an audit entry keeps beside its row (the file Audit\&lt;id&gt;.audit): the result's
    /// values and tables.
    /// </summary>
    [Serializable]
    public class AuditFileModel : BaseModel
    {
        public List<DataColumnValue> MetaData { get; set; }
        public List<DataTableEx> DataTables { get; set; }

        public AuditFileModel() { }
        public AuditFileModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            MetaData = null;
            int count = br.ReadInt32();
            if (count >= 0)
            {
                MetaData = new List<DataColumnValue>();
                for (int i = 0; i < count; i++)
                    MetaData.Add(new DataColumnValue(i, br));
            }
            DataTables = null;
            count = br.ReadInt32();
            if (count >= 0)
            {
                DataTables = new List<DataTableEx>();
                for (int i = 0; i < count; i++)
                    DataTables.Add(new DataTableEx(br));
            }
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(MetaData == null ? -1 : MetaData.Count);
            if (MetaData != null)
                foreach (var value in MetaData)
                    value.SerializeOut(bw);
            bw.Write(DataTables == null ? -1 : DataTables.Count);
            if (DataTables != null)
                foreach (var table in DataTables)
                    table.SerializeOut(bw);
        }
    }

    /// <summary>
    /// Raised when a log is added to or removed from a log repository.
    /// </summary>
    public delegate void LogRepositoryItemCreatedEventDelegate(LogRepositoryLogModel model);

    public delegate void LogRepositoryItemDeletedEventDelegate(LogRepositoryLogModel model);

    /// <summary>
    /// The date ranges a report or summary reads (values as in Server Manager 2018).
    /// </summary>
    public enum DateRangeTypes : byte
    {
        Ignore = 0,
        Last7Days = 1,
        Last30days = 2,
        Last90Days = 3,
        Today = 4,
        Yesterday = 5,
        ThisWeek = 6,
        LastWeek = 7,
        ThisMonth = 8,
        LastMonth = 9,
        ThisYear = 10,
        LastYear = 11,
        LastXHours = 12,
        Custom = 13,
    }

    /// <summary>
    /// A date range: one of the named ranges, the last X hours, or a custom range with an
    /// optional start (After) and end (Before). UpdateTimes turns the named ranges into After and
    /// Before for a given moment.
    /// </summary>
    [Serializable]
    public class DateCriteriaModel : BaseModel
    {
        public DateRangeTypes Value { get; set; } = DateRangeTypes.Last7Days;
        public ushort LastXHours { get; set; } = 24;
        public bool UseAfter { get; set; }
        public DateTime After { get; set; }
        public bool UseBefore { get; set; }
        public DateTime Before { get; set; }

        public DateCriteriaModel() { }
        public DateCriteriaModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Sets After and Before from the range, seen from now. Ignore reads everything; Custom
        /// keeps the dates that are used and opens the others.
        /// </summary>
        public void UpdateTimes(DateTime now)
        {
            DateTime today = now.Date;
            // weeks start on Monday
            DateTime thisWeek = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            DateTime thisMonth = new DateTime(today.Year, today.Month, 1);
            DateTime thisYear = new DateTime(today.Year, 1, 1);
            switch (Value)
            {
                case DateRangeTypes.Ignore: After = DateTime.MinValue; Before = DateTime.MaxValue; break;
                case DateRangeTypes.Last7Days: After = today.AddDays(-6); Before = now; break;
                case DateRangeTypes.Last30days: After = today.AddDays(-29); Before = now; break;
                case DateRangeTypes.Last90Days: After = today.AddDays(-89); Before = now; break;
                case DateRangeTypes.Today: After = today; Before = now; break;
                case DateRangeTypes.Yesterday: After = today.AddDays(-1); Before = today.AddTicks(-1); break;
                case DateRangeTypes.ThisWeek: After = thisWeek; Before = now; break;
                case DateRangeTypes.LastWeek: After = thisWeek.AddDays(-7); Before = thisWeek.AddTicks(-1); break;
                case DateRangeTypes.ThisMonth: After = thisMonth; Before = now; break;
                case DateRangeTypes.LastMonth: After = thisMonth.AddMonths(-1); Before = thisMonth.AddTicks(-1); break;
                case DateRangeTypes.ThisYear: After = thisYear; Before = now; break;
                case DateRangeTypes.LastYear: After = thisYear.AddYears(-1); Before = thisYear.AddTicks(-1); break;
                case DateRangeTypes.LastXHours: After = now.AddHours(-LastXHours); Before = now; break;
                case DateRangeTypes.Custom:
                    if (!UseAfter) After = DateTime.MinValue;
                    if (!UseBefore) Before = DateTime.MaxValue;
                    break;
            }
        }

        /// <summary>
        /// The date lies in the range (After and Before included).
        /// </summary>
        public bool IsMatch(DateTime dateTime)
        {
            return dateTime >= After && dateTime <= Before;
        }

        /// <summary>
        /// Entries are read newest first: reading goes on while they are not older than After.
        /// </summary>
        public bool ContinueReading(DateTime dateTime)
        {
            return dateTime >= After;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Value = (DateRangeTypes)br.ReadByte();
            LastXHours = br.ReadUInt16();
            UseAfter = br.ReadBoolean();
            After = br.ReadDateTime();
            UseBefore = br.ReadBoolean();
            Before = br.ReadDateTime();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)Value);
            bw.Write(LastXHours);
            bw.Write(UseAfter);
            bw.Write(After);
            bw.Write(UseBefore);
            bw.Write(Before);
        }

        public override string ToString()
        {
            switch (Value)
            {
                case DateRangeTypes.LastXHours:
                    return "Last " + LastXHours + " hours";
                case DateRangeTypes.Custom:
                    return (UseAfter ? After.ToString() : "") + " - " + (UseBefore ? Before.ToString() : "");
                default:
                    return Value.ToString();
            }
        }
    }

    /// <summary>
    /// The most frequent events (source and id) of an event log, most frequent first.
    /// </summary>
    [Serializable]
    public class TopEventsSummary : BaseModel
    {
        public List<SourceIdentifier> Items { get; set; } = new List<SourceIdentifier>();

        public TopEventsSummary() { }
        public TopEventsSummary(BinaryReader br) : base(br) { }

        public TopEventsSummary(List<SourceIdentifier> items)
        {
            Items = items ?? new List<SourceIdentifier>();
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Items = new List<SourceIdentifier>();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
                Items.Add(new SourceIdentifier { Source = br.ReadString(), EventIdentifier = br.ReadUInt32(), Count = br.ReadInt32() });
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Items.Count);
            foreach (var item in Items)
            {
                bw.WriteString(item.Source);
                bw.Write(item.EventIdentifier);
                bw.Write(item.Count);
            }
        }
    }

    /// <summary>
    /// A text column of a log table to be widened (or turned to Unicode) to Length characters;
    /// Sql, when given, is the statement that alters it.
    /// </summary>
    public class TableColumnToAlter
    {
        public string Table { get; set; }
        public string Column { get; set; }
        public int Length { get; set; }
        public string Sql { get; set; }

        public TableColumnToAlter(string table, string column, int length)
        {
            Table = table;
            Column = column;
            Length = length;
        }

        public TableColumnToAlter(string table, string column, int length, string sql) : this(table, column, length)
        {
            Sql = sql;
        }
    }
}
