/*
 * Defines the saved settings of each report kind and the table output of a report.
 * BaseReportTypeModel.Create maps a ReportTypes value to a fresh settings object. Each settings
 * class writes itself to a BinaryWriter and reads itself back from a BinaryReader by first calling
 * its base class and then appending its own fields, so a derived class's byte layout is its base's
 * layout followed by its additions. Log reports share the filter, date, user, column, regex and
 * frequency-rule fields of BaseStandardLogReportModel, and security event reports add an .evtx
 * list on top. Logon reports add a LogonTypesModel whose empty list matches every logon type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The kind of a report. Values start at 1; keep each number fixed. The other spellings
    /// (names the 2018 edition used) are aliases.
    /// </summary>
    public enum ReportTypes : byte
    {
        /// <summary>
        /// Stored as one byte. 0 is not a member, so a default or zeroed value has no settings
        /// class and Create returns null for it.
        /// </summary>
        EventLog = 1,
        Syslog = 2,
        TextLog = 3,
        GraphAuditLog = 4,
        SnmpTrap = 5,
        HashCheck = 6,
        AccountLockout = 7,
        EventLogAccountLockout = 8,
        AccountManagement = 9,
        NewAccounts = 10,
        SecurityGroupManagement = 11,
        FailedLogons = 12,
        SuccessLogons = 13,
        LogonSessions = 14,
        ObjectAccess = 15,
        Summary = 16,
        HostInventory = 17,
        DuplicateFiles = 18,
        SortedFiles = 19,
        PermissionsFiles = 20,
        Siem = 21,

        /// <summary>
        /// Aliases share the number of the name they point at, so they add no new report kind and
        /// Create handles them through the original case. A value turned into text may come out as
        /// either spelling, so compare values, not names.
        /// </summary>
        AdAccountLockout = AccountLockout,
        AccessPermissions = PermissionsFiles,
        FileList = SortedFiles,
        ObjectAccessFailures = ObjectAccess,
        EventLogStandard = EventLog,
        SyslogStandard = Syslog,
        TextLogStandard = TextLog,
    }

    /// <summary>
    /// What a log report does with the entries its filters match: keep only those, drop those, or
    /// ignore the filters.
    /// </summary>
    public enum FilterOptionTypes : byte
    {
        /// <summary>
        /// Include is 0, so a newly built log report model, whose FilterOption is never assigned,
        /// starts as Include.
        /// </summary>
        Include = 0,
        Exclude = 1,
        Ignore = 2,
        /// <summary>An entry passes when it matches none of the filters.</summary>
        Invert = 3,

        /// <summary>
        /// These aliases reuse the same numbers, so a stored byte reads back as the same value
        /// whichever spelling was used to set it.
        /// </summary>
        INCLUDE = Include,
        INCLUDING = Include,
        In = Include,
        EXCLUDE = Exclude,
        INVERT = Invert,
    }

    /// <summary>
    /// Units of a period (e.g. the minimum duration of a logon session).
    /// </summary>
    public enum ThrottlePeriodTypes : byte
    {
        /// <summary>
        /// Written as one byte in LogonSessionsReportModel, so these numbers are part of the stored
        /// layout.
        /// </summary>
        SECOND = 0,
        MINUTE = 1,
        HOUR = 2,
        DAY = 3,
    }

    /// <summary>
    /// The settings of a report's kind; ReportModel.TypeModel holds one.
    /// </summary>
    [Serializable]
    public abstract class BaseReportTypeModel : BaseModel
    {
        /// <summary>
        /// The parameterless constructor is for new settings. The BinaryReader overload hands the
        /// reader to BaseModel, and each derived class chains its own reader constructor down to
        /// here.
        /// </summary>
        protected BaseReportTypeModel() { }
        protected BaseReportTypeModel(BinaryReader br) : base(br) { }

        /// <summary>The report kind's name, e.g. "Syslog" for a SyslogReportModel.</summary>
        public virtual string DisplayType
        {
            get
            {
                // Taken from the runtime class name. SyslogReportModel has 17 characters; removing
                // the 11 of the suffix leaves the first 6, "Syslog". A class without the suffix
                // returns its full name, and PermissionFilesReportModel gives "PermissionFiles",
                // which is not spelled like the PermissionsFiles enum member.
                var name = GetType().Name;
                return name.EndsWith("ReportModel") ? name.Substring(0, name.Length - "ReportModel".Length) : name;
            }
        }

        /// <summary>The settings of a new report of the kind.</summary>
        public static BaseReportTypeModel Create(ReportTypes type)
        {
            // Each call builds a new object, so callers never share settings. Only the 21 primary
            // names appear as labels, and aliases arrive with the same numbers and take those
            // cases. Any other number, such as 0 or 22, falls to default and yields null, which
            // callers must check.
            switch (type)
            {
                case ReportTypes.EventLog: return new EventLogReportModel();
                case ReportTypes.Syslog: return new SyslogReportModel();
                case ReportTypes.TextLog: return new TextLogReportModel();
                case ReportTypes.GraphAuditLog: return new GraphAuditLogReportModel();
                case ReportTypes.SnmpTrap: return new SnmpTrapReportModel();
                case ReportTypes.HashCheck: return new HashCheckReportModel();
                case ReportTypes.AccountLockout: return new AccountLockoutReportModel();
                case ReportTypes.EventLogAccountLockout: return new EventLogAccountLockoutReportModel();
                case ReportTypes.AccountManagement: return new AccountManagementReportModel();
                case ReportTypes.NewAccounts: return new NewAccountsReportModel();
                case ReportTypes.SecurityGroupManagement: return new SecurityGroupManagementReportModel();
                case ReportTypes.FailedLogons: return new FailedLogonsReportModel();
                case ReportTypes.SuccessLogons: return new SuccessLogonsReportModel();
                case ReportTypes.LogonSessions: return new LogonSessionsReportModel();
                case ReportTypes.ObjectAccess: return new ObjectAccessReportModel();
                case ReportTypes.Summary: return new SummaryReportModel();
                case ReportTypes.HostInventory: return new HostInventoryReportModel();
                case ReportTypes.DuplicateFiles: return new DuplicateFilesReportModel();
                case ReportTypes.SortedFiles: return new SortedFilesReportModel();
                case ReportTypes.PermissionsFiles: return new PermissionFilesReportModel();
                case ReportTypes.Siem: return new SiemReportModel();
                default: return null;
            }
        }
    }

    /// <summary>
    /// What a report over log repositories reads: the logs (ExplicitModels), the time range and
    /// days/times, the filters and what they do, the users, and the columns shown.
    /// </summary>
    public interface ILogReportModel
    {
        FkIdsModel FilterIds { get; }
        FilterOptionTypes FilterOption { get; set; }
        DateCriteriaModel DateCriteriaModel { get; }
        DayTimeXModel DayTimeXModel { get; }
        UserFiltersModel UserFiltersModel { get; }
        /// <summary>
        /// Only getters here. BaseStandardLogReportModel also exposes setters, which its
        /// SerializeIn uses to replace each part.
        /// </summary>
        ListModel<LogRepositoryLogModel> ExplicitModels { get; }
        ColumnsModel ColumnsModel { get; }
    }

    /// <summary>
    /// Shared settings of every report over log repositories. After BaseModel's part, its stream
    /// holds FilterIds, FilterOption as one byte, DateCriteriaModel, DayTimeXModel,
    /// UserFiltersModel, ExplicitModels, ColumnsModel, RegExsModel and FrequencyRulesModel, in that
    /// order. SerializeIn and SerializeOut must list the same parts in the same order, and derived
    /// classes append after the last one.
    /// </summary>
    [Serializable]
    public abstract class BaseStandardLogReportModel : BaseReportTypeModel, ILogReportModel, IStandardLogReportModel
    {
        /// <summary>
        /// Every part starts as an empty model, so a new report can be edited and written at once
        /// without null checks.
        /// </summary>
        public FkIdsModel FilterIds { get; set; } = new FkIdsModel();
        /// <summary>The expressions that split an entry's text into the report's columns.</summary>
        public ListModel<RegExModel> RegExsModel { get; set; } = new ListModel<RegExModel>();
        /// <summary>The frequency rules of the report's filters.</summary>
        public ListModel<FrequencyRuleModel> FrequencyRulesModel { get; set; } = new ListModel<FrequencyRuleModel>();

        /// <summary>
        /// Returns the first rule whose FilterId matches, or null when the filter has none. If two
        /// rules share one filter, the later one is never returned.
        /// </summary>
        public FrequencyRuleModel GetFrequencyRuleModel(uint filterId) => FrequencyRulesModel.Items.FirstOrDefault(r => r.FilterId == filterId);
        public FilterOptionTypes FilterOption { get; set; }
        public DateCriteriaModel DateCriteriaModel { get; set; } = new DateCriteriaModel();
        public DayTimeXModel DayTimeXModel { get; set; } = new DayTimeXModel();
        public UserFiltersModel UserFiltersModel { get; set; } = new UserFiltersModel();
        public ListModel<LogRepositoryLogModel> ExplicitModels { get; set; } = new ListModel<LogRepositoryLogModel>();
        public ColumnsModel ColumnsModel { get; set; } = new ColumnsModel();

        protected BaseStandardLogReportModel() { }
        protected BaseStandardLogReportModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            // The base part must be read first because SerializeOut writes it first. Each later
            // part is a new object built from the reader and replaces the default, so reading
            // again discards earlier contents.
            base.SerializeIn(br);
            FilterIds = new FkIdsModel(br);
            FilterOption = (FilterOptionTypes)br.ReadByte();
            DateCriteriaModel = new DateCriteriaModel(br);
            DayTimeXModel = new DayTimeXModel(br);
            UserFiltersModel = new UserFiltersModel(br);
            ExplicitModels = new ListModel<LogRepositoryLogModel>(br);
            ColumnsModel = new ColumnsModel(br);
            // RegExsModel and FrequencyRulesModel are declared before the other parts but stored
            // last. Moving them earlier in either method would break reading of existing streams.
            RegExsModel = new ListModel<RegExModel>(br);
            FrequencyRulesModel = new ListModel<FrequencyRuleModel>(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            FilterIds.SerializeOut(bw);
            // FilterOption goes out as a single byte and is cast back unchecked on reading, so an
            // unknown byte becomes an undefined enum value rather than an error.
            bw.Write((byte)FilterOption);
            DateCriteriaModel.SerializeOut(bw);
            DayTimeXModel.SerializeOut(bw);
            UserFiltersModel.SerializeOut(bw);
            ExplicitModels.SerializeOut(bw);
            ColumnsModel.SerializeOut(bw);
            RegExsModel.SerializeOut(bw);
            FrequencyRulesModel.SerializeOut(bw);
        }
    }

    /// <summary>
    /// An event log report: the log names read on every assigned host, .evtx files, and whether
    /// repeats of an entry (host, log, source, event id) collapse into one that carries the count.
    /// </summary>
    [Serializable]
    public class EventLogReportModel : BaseStandardLogReportModel
    {
        /// <summary>
        /// These four fields follow the whole standard log layout in the stream, in declaration
        /// order.
        /// </summary>
        public EventLogItemsReportModel EventLogItemsReportModel { get; set; } = new EventLogItemsReportModel();
        public StringListModel EvtxFilesModel { get; set; } = new StringListModel();
        public bool HideDuplicates { get; set; }
        public CollapseOrderTypes CollapseOrder { get; set; }

        public EventLogReportModel() { }
        public EventLogReportModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            EventLogItemsReportModel = new EventLogItemsReportModel(br);
            EvtxFilesModel = new StringListModel(br);
            HideDuplicates = br.ReadBoolean();
            // CollapseOrder is read and written as one byte, like FilterOption, and must stay the
            // last field.
            CollapseOrder = (CollapseOrderTypes)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            EventLogItemsReportModel.SerializeOut(bw);
            EvtxFilesModel.SerializeOut(bw);
            bw.Write(HideDuplicates);
            bw.Write((byte)CollapseOrder);
        }
    }

    /// <summary>The event log names an event log report reads on each assigned host.</summary>
    [Serializable]
    public class EventLogItemsReportModel : BaseModel
    {
        /// <summary>
        /// Wraps the name in a NameItemModel and passes isDirty on to the list's Add unchanged.
        /// Duplicate names are not checked here.
        /// </summary>
        public void AddLog(string name, bool isDirty) => ItemModels.Add(new NameItemModel(name), isDirty);
        
        public ListModel<NameItemModel> ItemModels { get; set; } = new ListModel<NameItemModel>();

        public EventLogItemsReportModel() { }
        public EventLogItemsReportModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // The list is the only field, so this model's stream is BaseModel's part followed by
            // the list.
            ItemModels = new ListModel<NameItemModel>(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            ItemModels.SerializeOut(bw);
        }
    }
    /// <summary>
    /// These five kinds add no settings: their stream is exactly the standard log layout, and only
    /// the class chosen by Create tells them apart. DisplayType gives Syslog, TextLog,
    /// GraphAuditLog, SnmpTrap and Siem.
    /// </summary>
    [Serializable] public class SyslogReportModel : BaseStandardLogReportModel { public SyslogReportModel() { } public SyslogReportModel(BinaryReader br) : base(br) { } }
    [Serializable] public class TextLogReportModel : BaseStandardLogReportModel { public TextLogReportModel() { } public TextLogReportModel(BinaryReader br) : base(br) { } }
    [Serializable] public class GraphAuditLogReportModel : BaseStandardLogReportModel { public GraphAuditLogReportModel() { } public GraphAuditLogReportModel(BinaryReader br) : base(br) { } }
    [Serializable] public class SnmpTrapReportModel : BaseStandardLogReportModel { public SnmpTrapReportModel() { } public SnmpTrapReportModel(BinaryReader br) : base(br) { } }
    [Serializable] public class SiemReportModel : BaseStandardLogReportModel { public SiemReportModel() { } public SiemReportModel(BinaryReader br) : base(br) { } }

    /// <summary>A report of file hash checks; info or error results can be left out.</summary>
    [Serializable]
    public class HashCheckReportModel : BaseStandardLogReportModel
    {
        /// <summary>
        /// Both flags start false, so a new hash check report hides neither kind. They are stored
        /// as two booleans after the standard log fields, HideInfoResults first.
        /// </summary>
        public bool HideInfoResults { get; set; }
        public bool HideErrorResults { get; set; }

        public HashCheckReportModel() { }
        public HashCheckReportModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            HideInfoResults = br.ReadBoolean();
            HideErrorResults = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(HideInfoResults);
            bw.Write(HideErrorResults);
        }
    }

    /// <summary>
    /// A report over security event log entries, read from the repositories and from .evtx files.
    /// </summary>
    [Serializable]
    public abstract class BaseSecurityEventLogReportModel : BaseStandardLogReportModel
    {
        /// <summary>
        /// Written right after the standard log fields and before anything a security report
        /// subclass adds, so every security report's stream has the .evtx list at the same place.
        /// </summary>
        public StringListModel EvtxFilesModel { get; set; } = new StringListModel();

        protected BaseSecurityEventLogReportModel() { }
        protected BaseSecurityEventLogReportModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            EvtxFilesModel = new StringListModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            EvtxFilesModel.SerializeOut(bw);
        }
    }

    /// <summary>
    /// These three add nothing to the security layout, so their stream ends with EvtxFilesModel.
    /// </summary>
    [Serializable] public class AccountManagementReportModel : BaseSecurityEventLogReportModel { public AccountManagementReportModel() { } public AccountManagementReportModel(BinaryReader br) : base(br) { } }
    [Serializable] public class NewAccountsReportModel : BaseSecurityEventLogReportModel { public NewAccountsReportModel() { } public NewAccountsReportModel(BinaryReader br) : base(br) { } }
    [Serializable] public class SecurityGroupManagementReportModel : BaseSecurityEventLogReportModel { public SecurityGroupManagementReportModel() { } public SecurityGroupManagementReportModel(BinaryReader br) : base(br) { } }

    /// <summary>Object access; ShowCount adds how often each access happened.</summary>
    [Serializable]
    public class ObjectAccessReportModel : BaseSecurityEventLogReportModel
    {
        /// <summary>What the object-access report groups its rows by.</summary>
        public enum GroupBy : byte { Accessmask, Handle, Process, User }

        /// <summary>
        /// Stored as one boolean after EvtxFilesModel. It is false for a new report.
        /// </summary>
        public bool ShowCount { get; set; }

        public ObjectAccessReportModel() { }
        public ObjectAccessReportModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br) { base.SerializeIn(br); ShowCount = br.ReadBoolean(); }
        public override void SerializeOut(BinaryWriter bw) { base.SerializeOut(bw); bw.Write(ShowCount); }
    }

    /// <summary>Account lockouts (4740) and unlocks (4767); ShowAll keeps every event, not only the latest per account.</summary>
    [Serializable]
    public class EventLogAccountLockoutReportModel : BaseSecurityEventLogReportModel
    {
        /// <summary>
        /// Stored as one boolean after EvtxFilesModel. It is false for a new report.
        /// </summary>
        public bool ShowAll { get; set; }

        public EventLogAccountLockoutReportModel() { }
        public EventLogAccountLockoutReportModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br) { base.SerializeIn(br); ShowAll = br.ReadBoolean(); }
        public override void SerializeOut(BinaryWriter bw) { base.SerializeOut(bw); bw.Write(ShowAll); }
    }

    /// <summary>
    /// Logon types (2 interactive, 3 network, 4 batch, 5 service, 7 unlock, 8 network clear text,
    /// 9 new credentials, 10 remote interactive, 11 cached interactive) a logon report keeps; none
    /// chosen keeps all.
    /// </summary>
    [Serializable]
    public class LogonTypesModel : BaseModel
    {
        /// <summary>No logon type chosen: every type matches.</summary>
        public void SelectAll() => LogonTypes.Clear();
        
        /// <summary>The logon types one by one.</summary>
        public bool Interactive { get => Has(ServerManagerLibrary.LogonTypes.Interactive); set => Set(ServerManagerLibrary.LogonTypes.Interactive, value); }
        public bool Network { get => Has(ServerManagerLibrary.LogonTypes.Network); set => Set(ServerManagerLibrary.LogonTypes.Network, value); }
        public bool Batch { get => Has(ServerManagerLibrary.LogonTypes.Batch); set => Set(ServerManagerLibrary.LogonTypes.Batch, value); }
        public bool Service { get => Has(ServerManagerLibrary.LogonTypes.Service); set => Set(ServerManagerLibrary.LogonTypes.Service, value); }
        public bool Unlock { get => Has(ServerManagerLibrary.LogonTypes.Unlock); set => Set(ServerManagerLibrary.LogonTypes.Unlock, value); }
        public bool NetworkClearText { get => Has(ServerManagerLibrary.LogonTypes.NetworkClearText); set => Set(ServerManagerLibrary.LogonTypes.NetworkClearText, value); }
        public bool NewCredentials { get => Has(ServerManagerLibrary.LogonTypes.NewCredentials); set => Set(ServerManagerLibrary.LogonTypes.NewCredentials, value); }
        public bool RemoteInteractive { get => Has(ServerManagerLibrary.LogonTypes.RemoteInteractive); set => Set(ServerManagerLibrary.LogonTypes.RemoteInteractive, value); }
        public bool CachedInteractive { get => Has(ServerManagerLibrary.LogonTypes.CachedInteractive); set => Set(ServerManagerLibrary.LogonTypes.CachedInteractive, value); }
        
        /// <summary>
        /// Compares the enum's number with the stored ints. The list holds raw numbers, so after
        /// reading it can contain numbers that no flag property names.
        /// </summary>
        private bool Has(ServerManagerLibrary.LogonTypes type) => LogonTypes.Contains((int)type);
        
        /// <summary>
        /// Turning a flag on appends its number only when it is absent, so the flag setters never
        /// add a duplicate. Turning a flag off removes the first occurrence. Turning off every flag
        /// leaves the list empty, which IsLogonTypeMatch treats like SelectAll: every type matches.
        /// </summary>
        private void Set(ServerManagerLibrary.LogonTypes type, bool value)
        {
            if (value && !Has(type))
                LogonTypes.Add((int)type);
            else if (!value)
                LogonTypes.Remove((int)type);
        }
        
        /// <summary>
        /// The order is the order in which flags were turned on, and it is kept in the stream. It
        /// has no effect on matching.
        /// </summary>
        public List<int> LogonTypes { get; set; } = new List<int>();

        public LogonTypesModel() { }
        public LogonTypesModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Example: with LogonTypes holding 3 and 10, a logon of type 10 matches and type 2 does
        /// not. With the list empty, any number, including 0, matches.
        /// </summary>
        public bool IsLogonTypeMatch(int logonType) => LogonTypes.Count == 0 || LogonTypes.Contains(logonType);

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            LogonTypes = new List<int>();
            // The stream holds a 32-bit count followed by that many 32-bit numbers. The list is
            // replaced, not merged, and a negative count makes the loop read nothing.
            var count = br.ReadInt32();
            for (var i = 0; i < count; i++) LogonTypes.Add(br.ReadInt32());
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(LogonTypes.Count);
            foreach (var logonType in LogonTypes) bw.Write(logonType);
        }
    }

    /// <summary>Failed logons from the events chosen; Summary counts them per user, ShowCount adds the counts.</summary>
    [Serializable]
    public class FailedLogonsReportModel : BaseSecurityEventLogReportModel
    {
        public LogonTypesModel LogonTypesModel { get; set; } = new LogonTypesModel();
        /// <summary>
        /// All four event flags and ShowCount start true for a new report. SerializeIn overwrites
        /// them from the stream.
        /// </summary>
        public bool Logon4625 { get; set; } = true;
        public bool Logon4768 { get; set; } = true;
        public bool Logon4771 { get; set; } = true;
        public bool Logon4776 { get; set; } = true;
        public bool Summary { get; set; }
        public bool ShowCount { get; set; } = true;

        public FailedLogonsReportModel() { }
        public FailedLogonsReportModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // Six booleans follow EvtxFilesModel in this exact order: the four event flags, then
            // Summary, then ShowCount. SerializeOut must write them the same way.
            Logon4625 = br.ReadBoolean(); Logon4768 = br.ReadBoolean(); Logon4771 = br.ReadBoolean(); Logon4776 = br.ReadBoolean();
            Summary = br.ReadBoolean(); ShowCount = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Logon4625); bw.Write(Logon4768); bw.Write(Logon4771); bw.Write(Logon4776);
            bw.Write(Summary); bw.Write(ShowCount);
        }
    }

    /// <summary>Successful logons and logoffs from the events chosen, of the logon types chosen.</summary>
    [Serializable]
    public class SuccessLogonsReportModel : BaseSecurityEventLogReportModel
    {
        /// <summary>
        /// Of the four event flags, only Logon4624 starts true. ShowCount also starts true, and the
        /// rest start false.
        /// </summary>
        public bool Logon4624 { get; set; } = true;
        public bool Logon4634 { get; set; }
        public bool Logon4647 { get; set; }
        public bool Logon4768 { get; set; }
        public LogonTypesModel LogonTypesModel { get; set; } = new LogonTypesModel();
        public bool Summary { get; set; }
        public bool ShowCount { get; set; } = true;

        public SuccessLogonsReportModel() { }
        public SuccessLogonsReportModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Logon4624 = br.ReadBoolean(); Logon4634 = br.ReadBoolean(); Logon4647 = br.ReadBoolean(); Logon4768 = br.ReadBoolean();
            // The logon type model sits between the four event flags and Summary in the stream, so
            // it must be read at exactly this point.
            LogonTypesModel = new LogonTypesModel(br);
            Summary = br.ReadBoolean(); ShowCount = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Logon4624); bw.Write(Logon4634); bw.Write(Logon4647); bw.Write(Logon4768);
            LogonTypesModel.SerializeOut(bw);
            bw.Write(Summary); bw.Write(ShowCount);
        }
    }

    /// <summary>Logon sessions (logon to logoff) of the logon types chosen, optionally only those lasting at least a period, or only each user's latest.</summary>
    [Serializable]
    public class LogonSessionsReportModel : BaseSecurityEventLogReportModel
    {
        public LogonTypesModel LogonTypesModel { get; set; } = new LogonTypesModel();
        public bool DurationFilterEnabled { get; set; }
        /// <summary>
        /// A count in the units of DurationFilterPeriodUnits, stored as an unsigned 32-bit number;
        /// for example, 30 with MINUTE means thirty minutes. It is stored even when
        /// DurationFilterEnabled is false.
        /// </summary>
        public uint DurationFilterPeriod { get; set; }
        public ThrottlePeriodTypes DurationFilterPeriodUnits { get; set; } = ThrottlePeriodTypes.MINUTE;
        public bool OnlyShowLatest { get; set; }

        public LogonSessionsReportModel() { }
        public LogonSessionsReportModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            LogonTypesModel = new LogonTypesModel(br);
            DurationFilterEnabled = br.ReadBoolean();
            DurationFilterPeriod = br.ReadUInt32();
            // The units go out as one byte after the period and are cast back unchecked.
            DurationFilterPeriodUnits = (ThrottlePeriodTypes)br.ReadByte();
            OnlyShowLatest = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            LogonTypesModel.SerializeOut(bw);
            bw.Write(DurationFilterEnabled);
            bw.Write(DurationFilterPeriod);
            bw.Write((byte)DurationFilterPeriodUnits);
            bw.Write(OnlyShowLatest);
        }
    }

    /// <summary>Locked-out accounts in a directory service (ScanActiveDirectory) for the users chosen.</summary>
    [Serializable]
    public class AccountLockoutReportModel : BaseReportTypeModel
    {
        /// <summary>The 2018 settings: scan the hosts as well, leave out hosts that failed (not saved).</summary>
        public bool ScanHosts { get; set; }
        public bool HideErrors { get; set; }
        
        /// <summary>
        /// Written as an unsigned 32-bit number before ScanActiveDirectory. It is 0 for a new
        /// report.
        /// </summary>
        public uint DirectoryServiceId { get; set; }
        public bool ScanActiveDirectory { get; set; } = true;
        public UserFiltersModel UserFiltersModel { get; set; } = new UserFiltersModel();

        public AccountLockoutReportModel() { }
        public AccountLockoutReportModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// This class derives straight from BaseReportTypeModel, so none of the log report fields
        /// are in its stream. Only the id, the flag and the user filters follow BaseModel's part,
        /// and the two properties above them are skipped.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DirectoryServiceId = br.ReadUInt32();
            ScanActiveDirectory = br.ReadBoolean();
            UserFiltersModel = new UserFiltersModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(DirectoryServiceId);
            bw.Write(ScanActiveDirectory);
            UserFiltersModel.SerializeOut(bw);
        }
    }

    /// <summary>
    /// The output of a table report: its tables (and, for the console, whether there is nothing
    /// to show).
    /// </summary>
    [Serializable]
    public class TableReportContentModel : BaseModel
    {
        /// <summary>
        /// Each table is written in list order and read back in the same order.
        /// </summary>
        public List<DataTableEx> DataTables { get; set; } = new List<DataTableEx>();

        public TableReportContentModel() { }
        public TableReportContentModel(BinaryReader br) : base(br) { }
        /// <summary>
        /// Copies the sequence into a new list, so later changes to the source do not reach this
        /// model. A null sequence throws from ToList.
        /// </summary>
        public TableReportContentModel(IEnumerable<DataTableEx> dataTables) { DataTables = dataTables.ToList(); }

        /// <summary>
        /// True when the list is null, empty (All over no items is true), or every table is null or
        /// has no rows. For a table with 0 rows plus a null entry it is true, and one row in any
        /// table makes it false.
        /// </summary>
        public bool IsEmpty => DataTables == null || DataTables.All(t => t == null || t.Rows.Count == 0);

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // Reads a 32-bit table count, then builds each table with its own reader constructor.
            // The list is replaced, not merged.
            var count = br.ReadInt32();
            DataTables = new List<DataTableEx>();
            for (var i = 0; i < count; i++) DataTables.Add(new DataTableEx(br));
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            // Unlike IsEmpty, writing needs a non-null list with no null tables, because Count and
            // each table's SerializeOut are called directly.
            bw.Write(DataTables.Count);
            foreach (var table in DataTables) table.SerializeOut(bw);
        }
    }
}
