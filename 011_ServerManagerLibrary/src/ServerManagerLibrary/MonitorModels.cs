using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The level at which a log filter fires, ordered by severity. The other spellings are aliases.
    /// </summary>
    public enum TriggerLevelTypes : byte
    {
        None = 0,
        Normal = 1,
        Completed = 2,
        Info = 3,
        ALL_MESSAGES = 4,
        CHANGE_ALL_MESSAGES = 5,
        Warning = 6,
        GREATER_THAN_WARNING = 7,
        Triggered = 8,
        Major = 9,
        Error = 10,
        GREATER_THAN_ERROR = 11,
        Alert = 12,
        Critical = 13,
        GREATER_THAN_CRITICAL = 14,
        CriticalTriggered = 15,

        NONE = None,
        GOOD = Normal,
        OK = Normal,
        INFO = Info,
        WARNING = Warning,
    }

    /// <summary>
    /// One monitor: a template run on a host. HashCode (host id in the upper 32 bits, template id
    /// in the lower) keys its state, status and suppression.
    /// </summary>
    [Serializable]
    public class MonitorModel : BaseModel, IExecutableModel
    {
        public HostModel Host { get; set; }
        public TemplateModel Template { get; set; }
        public string KeyCode => GetType().Name;

        public MonitorModel() { }
        public MonitorModel(BinaryReader br) : base(br) { }

        public MonitorModel(HostModel host, TemplateModel template)
        {
            Host = host;
            Template = template;
        }

        public static ulong GetHashCode(HostModel host, TemplateModel template) => GetHashCode(host.Id, template.Id);

        public static ulong GetHashCode(uint hostId, uint templateId) => ((ulong)hostId << 32) | templateId;

        public ulong HashCode => GetHashCode(Host, Template);

        public uint Id => Template.Id;
        public string Name => $"{Host?.Name} {Template?.Name}";
        public ExecutionEnabledModel ExecutionEnabledModel => Template.ExecutionEnabledModel;
        public SchedulesModel SchedulesModel => Template.SchedulesModel;
        public uint[] GetKeyParameters() => new[] { Host.Id, Template.Id };

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Host = (HostModel)br.ReadNullableSerializable();
            Template = (TemplateModel)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableSerializable(Host);
            bw.WriteNullableSerializable(Template);
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// What the console shows of a monitor or an executable: whether it runs, its last result,
    /// when it ran and runs next, and the first and last results that fired its actions.
    /// </summary>
    [Serializable]
    public class MonitorStatusModel : BaseModel
    {
        public bool IsRunning { get; set; }
        public SResultModel SResultModel { get; set; } = new SResultModel();
        public DateTime? LastTimeExecuted { get; set; }
        public DateTime? NextTimeToExecute { get; set; }
        public SResultModel FirstTriggeredResultModel { get; set; }
        public SResultModel LastTriggeredResultModel { get; set; }

        public MonitorStatusModel() { }
        public MonitorStatusModel(BinaryReader br) : base(br) { }

        public MonitorStatusModel(bool isRunning, SResultModel srm, DateTime? lastTimeExecuted = null, DateTime? nextTimeToExecute = null)
        {
            IsRunning = isRunning;
            SResultModel = srm ?? new SResultModel();
            LastTimeExecuted = lastTimeExecuted;
            NextTimeToExecute = nextTimeToExecute;
        }

        public MonitorStatusModel(bool isRunning, ResultState state, string message = null, DateTime? lastTimeExecuted = null, DateTime? nextTimeToExecute = null)
            : this(isRunning, new SResultModel(new ResultModel(state, message)), lastTimeExecuted, nextTimeToExecute)
        {
        }

        public ResultState State => SResultModel.State;
        public string Message => SResultModel.Message;
        public DateTime StartTime => SResultModel.StartTime;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            IsRunning = br.ReadBoolean();
            SResultModel = (SResultModel)br.ReadNullableSerializable();
            LastTimeExecuted = br.ReadBoolean() ? new DateTime(br.ReadInt64()) : (DateTime?)null;
            NextTimeToExecute = br.ReadBoolean() ? new DateTime(br.ReadInt64()) : (DateTime?)null;
            FirstTriggeredResultModel = (SResultModel)br.ReadNullableSerializable();
            LastTriggeredResultModel = (SResultModel)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(IsRunning);
            bw.WriteNullableSerializable(SResultModel);
            bw.Write(LastTimeExecuted.HasValue);
            if (LastTimeExecuted.HasValue) bw.Write(LastTimeExecuted.Value.Ticks);
            bw.Write(NextTimeToExecute.HasValue);
            if (NextTimeToExecute.HasValue) bw.Write(NextTimeToExecute.Value.Ticks);
            bw.WriteNullableSerializable(FirstTriggeredResultModel);
            bw.WriteNullableSerializable(LastTriggeredResultModel);
        }
    }

    /// <summary>
    /// A plain result: a state and a message.
    /// </summary>
    [Serializable]
    public class ResultModel : BaseResultModel
    {
        public ResultModel() { }
        public ResultModel(BinaryReader br) : base(br) { }

        public ResultModel(ResultState state, string message)
        {
            State = state;
            Message = message;
        }

        public ResultModel(ResultState state, string message, DateTime startTime) : this(state, message)
        {
            StartTime = startTime;
        }
    }

    /// <summary>
    /// A result keyed by the name of what it is about (a disk, a log, a host), with the caption
    /// shown for it and the message of its trigger.
    /// </summary>
    [Serializable]
    public class BaseKeyResultModel : BaseItemResultModel
    {
        public override string Caption { get; set; }
        public override string TriggerMessage { get; set; }

        public BaseKeyResultModel() { }
        public BaseKeyResultModel(BinaryReader br) : base(br) { }
        public BaseKeyResultModel(string key) : base(key, null) { }
        protected BaseKeyResultModel(string key, string fileName) : base(key, fileName) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Caption = ReadNullableString(br);
            TriggerMessage = ReadNullableString(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WriteNullableString(bw, Caption);
            WriteNullableString(bw, TriggerMessage);
        }
    }

    /// <summary>
    /// A result known by a key (the disk, processor, mask... it is about).
    /// </summary>
    public interface IKeyedResultModel
    {
        string Key { get; }
    }

    /// <summary>
    /// A result that holds the results of several items, found by their key and sub key.
    /// </summary>
    public interface IResultModelCollection
    {
        SResultModel[] ResultItems { get; }
        int Count { get; }
        SResultModel Get(string key, string subKey);
        void SetState();
    }

    /// <summary>
    /// A result made of item results (ResultItems); its state is the worst of theirs.
    /// </summary>
    [Serializable]
    public class BaseCollectionResultModel : BaseResultModel, IResultModelCollection
    {
        public List<SResultModel> Items { get; set; } = new List<SResultModel>();
        public SResultModel[] ResultItems => Items.ToArray();

        public int Count => Items.Count;

        public BaseCollectionResultModel() { }
        public BaseCollectionResultModel(BinaryReader br) : base(br) { }

        /// <summary>A new collection that takes over the state, message and times of the result.</summary>
        public BaseCollectionResultModel(BaseResultModel resultModel)
        {
            if (resultModel != null)
            {
                State = resultModel.State;
                Message = resultModel.Message;
                Exception = resultModel.Exception;
                StartTime = resultModel.StartTime;
                EndTime = resultModel.EndTime;
                if (resultModel is BaseCollectionResultModel collection)
                    Items.AddRange(collection.ResultItems);
            }
        }

        private static string KeyOf(SResultModel srm) => (srm.ResultModel as IKeyedResultModel)?.Key;
        private static string SubKeyOf(SResultModel srm) => (srm.ResultModel as BaseItemResultModel)?.FileName;

        public SResultModel Get(string key, string subKey)
        {
            return Items.FirstOrDefault(i => KeyOf(i) == key && (subKey == null || SubKeyOf(i) == subKey));
        }

        /// <summary>Replaces the item of the same key and sub key, or adds it.</summary>
        public void Set(SResultModel srm)
        {
            var index = Items.FindIndex(i => KeyOf(i) == KeyOf(srm) && SubKeyOf(i) == SubKeyOf(srm));
            if (index >= 0)
                Items[index] = srm;
            else
                Items.Add(srm);
        }

        public void Set(BaseResultModel resultModel) => Set(new SResultModel(resultModel));

        /// <summary>The worst state of the items, when there are any.</summary>
        public void SetState()
        {
            if (Items.Count > 0)
                State = Items.Max(i => i.State);
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Items = new List<SResultModel>();
            for (int i = br.ReadInt32(); i > 0; i--)
                Items.Add(new SResultModel(br));
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Items.Count);
            foreach (var item in Items)
                item.SerializeOut(bw);
        }
    }

    /// <summary>
    /// A manual suppression of a monitor's actions: since when, and for how long (FrequencyValue
    /// Units, Interval in ticks).
    /// </summary>
    [Serializable]
    public class MonitorActionRulesModel : BasePkIdModel
    {
        public ulong HashCode { get; set; }
        public bool SuppressDuplicateTriggers { get; set; }
        public ClearFrequencyUnits Units { get; set; }
        public int FrequencyValue { get; set; }
        public DateTime? SinceDT { get; set; }
        /// <summary>The suppression ends by itself after Interval (else it lasts until replaced).</summary>
        public bool AutoClear { get; set; }
        /// <summary>How many triggers it has suppressed.</summary>
        public int Count { get; set; }

        public MonitorActionRulesModel() { }
        public MonitorActionRulesModel(BinaryReader br) : base(br) { }

        public long Interval
        {
            get
            {
                switch (Units)
                {
                    case ClearFrequencyUnits.Hours: return TimeSpan.FromHours(FrequencyValue).Ticks;
                    case ClearFrequencyUnits.Days: return TimeSpan.FromDays(FrequencyValue).Ticks;
                    case ClearFrequencyUnits.Weeks: return TimeSpan.FromDays(7 * FrequencyValue).Ticks;
                    default: return TimeSpan.FromMinutes(FrequencyValue).Ticks;
                }
            }
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            HashCode = br.ReadUInt64();
            SuppressDuplicateTriggers = br.ReadBoolean();
            Units = (ClearFrequencyUnits)br.ReadByte();
            FrequencyValue = br.ReadInt32();
            SinceDT = br.ReadBoolean() ? new DateTime(br.ReadInt64()) : (DateTime?)null;
            AutoClear = br.ReadBoolean();
            Count = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(HashCode);
            bw.Write(SuppressDuplicateTriggers);
            bw.Write((byte)Units);
            bw.Write(FrequencyValue);
            bw.Write(SinceDT.HasValue);
            if (SinceDT.HasValue) bw.Write(SinceDT.Value.Ticks);
            bw.Write(AutoClear);
            bw.Write(Count);
        }
    }

    /// <summary>
    /// How often a filter has to match (FrequencyValue times, compared by OperandType) within a
    /// time (Value Units) to fire, or to be suppressed.
    /// </summary>
    [Serializable]
    public class FrequencyThresholdModel : BaseModel
    {
        public bool Enabled { get; set; }
        public OperandTypes OperandType { get; set; } = OperandTypes.GreaterThanOrEqual;
        public int FrequencyValue { get; set; } = 1;
        public int Value { get; set; } = 1;
        public ClearFrequencyUnits Units { get; set; }

        public FrequencyThresholdModel() { }
        public FrequencyThresholdModel(BinaryReader br) : base(br) { }

        public TimeSpan Duration
        {
            get
            {
                switch (Units)
                {
                    case ClearFrequencyUnits.Hours: return TimeSpan.FromHours(Value);
                    case ClearFrequencyUnits.Days: return TimeSpan.FromDays(Value);
                    case ClearFrequencyUnits.Weeks: return TimeSpan.FromDays(7 * Value);
                    case ClearFrequencyUnits.Milliseconds: return TimeSpan.FromMilliseconds(Value);
                    case ClearFrequencyUnits.Seconds: return TimeSpan.FromSeconds(Value);
                    default: return TimeSpan.FromMinutes(Value);
                }
            }
        }

        /// <summary>Fires when too few entries come in the time: a less-than rule.</summary>
        public bool ContainsLessThanRules => Enabled && (OperandType == OperandTypes.LessThan || OperandType == OperandTypes.LessThanOrEqual);

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Enabled = br.ReadBoolean();
            OperandType = (OperandTypes)br.ReadByte();
            FrequencyValue = br.ReadInt32();
            Value = br.ReadInt32();
            Units = (ClearFrequencyUnits)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Enabled);
            bw.Write((byte)OperandType);
            bw.Write(FrequencyValue);
            bw.Write(Value);
            bw.Write((byte)Units);
        }
    }

    /// <summary>
    /// A filter of a log monitor and what happens when it matches: the trigger level, the actions,
    /// an optional proximity filter with its frequency, the suppression, and the entries before
    /// and after a match that are sent with it.
    /// </summary>
    [Serializable]
    public class FilterActionModel : BaseModel
    {
        public uint FilterId { get; set; }
        public uint? ProximityFilterId { get; set; }
        public TriggerLevelTypes TriggerLevel { get; set; } = TriggerLevelTypes.Warning;
        public FkIdsModel ActionIdsModel { get; set; } = new FkIdsModel();
        public FrequencyThresholdModel FrequencyThresholdModel { get; set; } = new FrequencyThresholdModel();
        public FrequencyThresholdModel SuppressionThresholdModel { get; set; } = new FrequencyThresholdModel();
        public string ColumnKey { get; set; }
        public bool IncludePreviousEntries { get; set; }
        public int PreviousEntryCount { get; set; }
        public bool IncludeFollowingEntries { get; set; }
        public int FollowingEntryCount { get; set; }
        public int SortValue { get; set; }

        public FilterActionModel() { }
        public FilterActionModel(BinaryReader br) : base(br) { }

        /// <summary>Same filter, proximity filter and trigger level.</summary>
        public static bool Equals(FilterActionModel a, FilterActionModel b)
        {
            if (a == null || b == null)
                return a == b;
            return a.FilterId == b.FilterId && a.ProximityFilterId == b.ProximityFilterId && a.TriggerLevel == b.TriggerLevel && a.ColumnKey == b.ColumnKey;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FilterId = br.ReadUInt32();
            ProximityFilterId = br.ReadBoolean() ? br.ReadUInt32() : (uint?)null;
            TriggerLevel = (TriggerLevelTypes)br.ReadByte();
            ActionIdsModel = new FkIdsModel(br);
            FrequencyThresholdModel = new FrequencyThresholdModel(br);
            SuppressionThresholdModel = new FrequencyThresholdModel(br);
            ColumnKey = br.ReadBoolean() ? br.ReadString() : null;
            IncludePreviousEntries = br.ReadBoolean();
            PreviousEntryCount = br.ReadInt32();
            IncludeFollowingEntries = br.ReadBoolean();
            FollowingEntryCount = br.ReadInt32();
            SortValue = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(FilterId);
            bw.Write(ProximityFilterId.HasValue);
            if (ProximityFilterId.HasValue) bw.Write(ProximityFilterId.Value);
            bw.Write((byte)TriggerLevel);
            ActionIdsModel.SerializeOut(bw);
            FrequencyThresholdModel.SerializeOut(bw);
            SuppressionThresholdModel.SerializeOut(bw);
            bw.Write(ColumnKey != null);
            if (ColumnKey != null) bw.Write(ColumnKey);
            bw.Write(IncludePreviousEntries);
            bw.Write(PreviousEntryCount);
            bw.Write(IncludeFollowingEntries);
            bw.Write(FollowingEntryCount);
            bw.Write(SortValue);
        }
    }

    /// <summary>
    /// What a log filter found: the log, when, at which level, the message, and the entries'
    /// meta data sent with the actions.
    /// </summary>
    public class LogMonitorStatus
    {
        public string Log { get; set; }
        public DateTime DateTime { get; set; }
        public TriggerLevelTypes State { get; set; }
        public string Message { get; set; }
        public Dictionary<string, object> MetaData { get; set; }

        public LogMonitorStatus(DateTime dateTime, TriggerLevelTypes state, string message)
        {
            DateTime = dateTime;
            State = state;
            Message = message;
        }

        public LogMonitorStatus(string log, DateTime dateTime, TriggerLevelTypes state, string message, Dictionary<string, object> metaData)
            : this(dateTime, state, message)
        {
            Log = log;
            MetaData = metaData;
        }
    }

    /// <summary>
    /// A monitor (host and template) placed in monitor hierarchy groups (its group assignments).
    /// Key is its monitor hash.
    /// </summary>
    [Serializable]
    public class MonitorHierarchyModel : BaseGroupAssignmentModel
    {
        public uint HostId { get; set; }
        public uint TemplateId { get; set; }

        public MonitorHierarchyModel() { }
        public MonitorHierarchyModel(BinaryReader br) : base(br) { }

        public MonitorHierarchyModel(uint hostId, uint templateId)
        {
            HostId = hostId;
            TemplateId = templateId;
        }

        public ulong Key => MonitorModel.GetHashCode(HostId, TemplateId);

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            HostId = br.ReadUInt32();
            TemplateId = br.ReadUInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(HostId);
            bw.Write(TemplateId);
        }
    }

    /// <summary>
    /// A group of the monitor hierarchy: a group of the groups object, and whether the trigger and
    /// recovery actions of the monitors under it are dropped.
    /// </summary>
    [Serializable]
    public class MonitorHierarchyGroupModel : BasePkNameModel
    {
        public bool DropTriggerActions { get; set; }
        public bool DropRecoveryActions { get; set; }

        public MonitorHierarchyGroupModel() { }
        public MonitorHierarchyGroupModel(BinaryReader br) : base(br) { }

        public MonitorHierarchyGroupModel(GroupModel groupModel)
        {
            Id = groupModel.Id;
            Name = groupModel.Name;
        }

        public MonitorHierarchyGroupModel(MonitorHierarchyGroupModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DropTriggerActions = br.ReadBoolean();
            DropRecoveryActions = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(DropTriggerActions);
            bw.Write(DropRecoveryActions);
        }
    }
}

namespace ServerManagerLibrary
{
    /// <summary>
    /// A failure rate: the monitor fires only when ThresholdValue failed results fall within
    /// TimeSpan (Value Units), when Enabled.
    /// </summary>
    [Serializable]
    public class ErrorRateModel : BaseModel
    {
        public bool Enabled { get; set; }
        public int ThresholdValue { get; set; } = 3;
        public int Value { get; set; } = 15;
        public ClearFrequencyUnits Units { get; set; }

        public ErrorRateModel() { }
        public ErrorRateModel(BinaryReader br) : base(br) { }

        /// <summary>The 2018 name of Value.</summary>
        public int PeriodValue { get => Value; set => Value = value; }

        public TimeSpan TimeSpan
        {
            get
            {
                switch (Units)
                {
                    case ClearFrequencyUnits.Hours: return TimeSpan.FromHours(Value);
                    case ClearFrequencyUnits.Days: return TimeSpan.FromDays(Value);
                    case ClearFrequencyUnits.Weeks: return TimeSpan.FromDays(7 * Value);
                    default: return TimeSpan.FromMinutes(Value);
                }
            }
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Enabled = br.ReadBoolean();
            ThresholdValue = br.ReadInt32();
            Value = br.ReadInt32();
            Units = (ClearFrequencyUnits)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Enabled);
            bw.Write(ThresholdValue);
            bw.Write(Value);
            bw.Write((byte)Units);
        }
    }
}
