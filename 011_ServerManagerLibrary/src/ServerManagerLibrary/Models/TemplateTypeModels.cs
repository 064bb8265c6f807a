using System;
using System.IO;
using XPlatformShared.Formatting;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The settings of one kind of template (a monitor, report or action's own fields); the
    /// TemplateModel holds it as its TypeModel. ResultType names the result it produces.
    /// </summary>
    [Serializable]
    public abstract class BaseTemplateTypeModel : BaseModel
    {
        protected BaseTemplateTypeModel() { }
        protected BaseTemplateTypeModel(BinaryReader br) : base(br) { }

        public abstract ResultTypes ResultType { get; }

        /// <summary>
        /// The template's service reads the host through WMI and needs a management scope.
        /// </summary>
        public virtual bool UsesManagementScope => false;

        /// <summary>
        /// A summary report may run the monitor to refresh its state; a log template runs only on
        /// its schedule (as TemplateModel.SupportsScan).
        /// </summary>
        public virtual bool SupportsReportExecution => !(this is BaseTemplateLogCollectionModel);

        /// <summary>The kind of template, as messages name it.</summary>
        public virtual string DisplayType => GetType().Name;

        /// <summary>An empty result of the kind the template produces.</summary>
        public SResultModel CreateResult() => new SResultModel(ResultType);

        /// <summary>The columns of the template's log table, for a type that has them (else null).</summary>
        public virtual ColumnsModel GetColumnsModel() => (this as IColumnsModel)?.ColumnsModel;
    }

    /// <summary>
    /// An item of a list model that is known by its name (a folder mask, a log name, ...).
    /// </summary>
    [Serializable]
    public class NameItemModel : BaseModel
    {
        public string Name { get; set; }

        public NameItemModel() { }
        public NameItemModel(string name) { Name = name; }
        public NameItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Name = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// An item whose path may name yesterday's date mask instead of today's.
    /// </summary>
    public interface IUsePreviousDayModel
    {
        bool UsePreviousDay { get; }
    }

    /// <summary>
    /// A folder (or file) mask to watch, with the file masks to include and exclude and the
    /// subfolders to skip.
    /// </summary>
    [Serializable]
    public class DirectoryItemModel : NameItemModel, IUsePreviousDayModel
    {
        public StringListModel IncludeFiles { get; set; } = new StringListModel();
        public StringListModel ExcludeFiles { get; set; } = new StringListModel();
        public StringListModel ExcludeSubDirectories { get; set; } = new StringListModel();
        /// <summary>
        /// Watch each immediate subfolder of the named folder as a folder of its own.
        /// </summary>
        public bool MonitorSubDirectories { get; set; }
        /// <summary>
        /// Walk the whole tree below each folder.
        /// </summary>
        public bool Recurse { get; set; }
        public bool UsePreviousDay { get; set; }

        public DirectoryItemModel() { }
        public DirectoryItemModel(string name) : base(name) { }
        public DirectoryItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            IncludeFiles = new StringListModel(br);
            ExcludeFiles = new StringListModel(br);
            ExcludeSubDirectories = new StringListModel(br);
            MonitorSubDirectories = br.ReadBoolean();
            Recurse = br.ReadBoolean();
            UsePreviousDay = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            IncludeFiles.SerializeOut(bw);
            ExcludeFiles.SerializeOut(bw);
            ExcludeSubDirectories.SerializeOut(bw);
            bw.Write(MonitorSubDirectories);
            bw.Write(Recurse);
            bw.Write(UsePreviousDay);
        }
    }

    /// <summary>
    /// A template over a list of folder items.
    /// </summary>
    [Serializable]
    public abstract class DirectorySystemBaseModel<IM> : BaseTemplateTypeModel where IM : DirectoryItemModel
    {
        public ListModel<IM> ItemModels { get; set; } = new ListModel<IM>();
        /// <summary>
        /// A missing folder or file is then only logged, not reported as an error.
        /// </summary>
        public bool IgnoreFileSystemNotFoundErrors { get; set; }

        protected DirectorySystemBaseModel() { }
        protected DirectorySystemBaseModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ItemModels = new ListModel<IM>(br);
            IgnoreFileSystemNotFoundErrors = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            ItemModels.SerializeOut(bw);
            bw.Write(IgnoreFileSystemNotFoundErrors);
        }
    }

    /// <summary>
    /// A size threshold: a maximum (absolute or percent of the disk) and a change since the last
    /// run, each with its own units and switch.
    /// </summary>
    [Serializable]
    public class DiskMonitorSizeModel : BaseModel
    {
        public bool MaxEnabled { get; set; }
        public OperandTypes MaxOperandType { get; set; }
        public decimal MaxThreshold { get; set; }
        public SizeThresholdUnitTypes MaxUnits { get; set; } = SizeThresholdUnitTypes.MB;
        public bool DeltaEnabled { get; set; }
        public decimal DeltaThreshold { get; set; }
        public SizeThresholdUnitTypes DeltaUnits { get; set; } = SizeThresholdUnitTypes.Percent;
        /// <summary>A second maximum in a size (MaxOrThreshold MaxOrUnits), joined to a percent maximum by MaxLogicalType.</summary>
        public bool MaxOrEnabled { get; set; }
        public LogicalTypes MaxLogicalType { get; set; } = LogicalTypes.Or;
        public decimal MaxOrThreshold { get; set; }
        public SizeThresholdUnitTypes MaxOrUnits { get; set; } = SizeThresholdUnitTypes.GB;

        public DiskMonitorSizeModel() { }
        public DiskMonitorSizeModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// The maximum as text, e.g. "> 10 MB" or "> 80%".
        /// </summary>
        public string MaxTheshold => $"{OperandText(MaxOperandType)} {MaxThreshold:0.##}{(MaxUnits == SizeThresholdUnitTypes.Percent ? "%" : " " + MaxUnits)}";

        public string DeltaThresholdPercent => $"{DeltaThreshold:0.##}%";

        public string MaxThresholdPercent => $"{MaxThreshold:0.##}%";

        /// <summary>
        /// The free bytes below which the percent maximum joined with the size maximum fires on a
        /// disk of this size: the larger of the two with Or, the smaller with And.
        /// </summary>
        /// <summary>The size limit in GB on a disk of maxGBs GB (a percent limit is that share of the disk), as the disk chart draws it.</summary>
        public double GetThresholdGBs(double maxGBs)
        {
            if (MaxUnits == SizeThresholdUnitTypes.Percent)
                return maxGBs * (double)MaxThreshold / 100;
            return BinarySize.ConvertToUnits(BinarySize.ConvertToBytes(MaxThreshold, MaxUnits.ToString()), "GB");
        }

        public ulong GetThesholdBytes(ulong size)
        {
            var percentBytes = (ulong)(size * MaxThreshold / 100m);
            var sizeBytes = BinarySize.ConvertToBytes(MaxOrThreshold, MaxOrUnits.ToString());
            return MaxLogicalType == LogicalTypes.And ? Math.Min(percentBytes, sizeBytes) : Math.Max(percentBytes, sizeBytes);
        }

        internal static string OperandText(OperandTypes operand)
        {
            switch (operand)
            {
                case OperandTypes.GreaterThan: return ">";
                case OperandTypes.GreaterThanOrEqual: return ">=";
                case OperandTypes.LessThan: return "<";
                case OperandTypes.LessThanOrEqual: return "<=";
                case OperandTypes.Equal: return "=";
                default: return "<>";
            }
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            MaxEnabled = br.ReadBoolean();
            MaxOperandType = (OperandTypes)br.ReadByte();
            MaxThreshold = br.ReadDecimal();
            MaxUnits = (SizeThresholdUnitTypes)br.ReadByte();
            DeltaEnabled = br.ReadBoolean();
            DeltaThreshold = br.ReadDecimal();
            DeltaUnits = (SizeThresholdUnitTypes)br.ReadByte();
            MaxOrEnabled = br.ReadBoolean();
            MaxLogicalType = (LogicalTypes)br.ReadByte();
            MaxOrThreshold = br.ReadDecimal();
            MaxOrUnits = (SizeThresholdUnitTypes)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(MaxEnabled);
            bw.Write((byte)MaxOperandType);
            bw.Write(MaxThreshold);
            bw.Write((byte)MaxUnits);
            bw.Write(DeltaEnabled);
            bw.Write(DeltaThreshold);
            bw.Write((byte)DeltaUnits);
            bw.Write(MaxOrEnabled);
            bw.Write((byte)MaxLogicalType);
            bw.Write(MaxOrThreshold);
            bw.Write((byte)MaxOrUnits);
        }
    }

    /// <summary>
    /// A file-count threshold.
    /// </summary>
    [Serializable]
    public class CountMonitorModel : BaseModel
    {
        public bool Enabled { get; set; }
        public OperandTypes OperandType { get; set; }
        public ulong Count { get; set; }

        public CountMonitorModel() { }
        public CountMonitorModel(BinaryReader br) : base(br) { }

        public string Theshold => $"{DiskMonitorSizeModel.OperandText(OperandType)} {Count}";

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Enabled = br.ReadBoolean();
            OperandType = (OperandTypes)br.ReadByte();
            Count = br.ReadUInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Enabled);
            bw.Write((byte)OperandType);
            bw.Write(Count);
        }
    }

    /// <summary>
    /// An idle-file rule: fires when a file has not changed for Interval (in ticks).
    /// </summary>
    [Serializable]
    public class IdleRulesModel : BaseModel
    {
        public bool Enabled { get; set; }
        public long Interval { get; set; }

        public IdleRulesModel() { }
        public IdleRulesModel(BinaryReader br) : base(br) { }

        public string Threshold => new TimeSpan(Interval).ToDetailString();

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Enabled = br.ReadBoolean();
            Interval = br.ReadInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Enabled);
            bw.Write(Interval);
        }
    }

    /// <summary>
    /// A threshold on a measured float value.
    /// </summary>
    [Serializable]
    public class FloatThresholdModel : BaseModel
    {
        public bool Enabled { get; set; }
        public OperandTypes OperandType { get; set; }
        public float Value { get; set; }

        public FloatThresholdModel() { }
        public FloatThresholdModel(BinaryReader br) : base(br) { }

        public string Threshold => $"{DiskMonitorSizeModel.OperandText(OperandType)} {Value}";

        /// <summary>The threshold a chart draws as a line, or null while it is off.</summary>
        public double? GetValue() => Enabled ? Value : (double?)null;

        public bool IsTriggered(float value)
        {
            switch (OperandType)
            {
                case OperandTypes.GreaterThan: return value > Value;
                case OperandTypes.GreaterThanOrEqual: return value >= Value;
                case OperandTypes.LessThan: return value < Value;
                case OperandTypes.LessThanOrEqual: return value <= Value;
                case OperandTypes.Equal: return value == Value;
                default: return value != Value;
            }
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Enabled = br.ReadBoolean();
            OperandType = (OperandTypes)br.ReadByte();
            Value = br.ReadSingle();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Enabled);
            bw.Write((byte)OperandType);
            bw.Write(Value);
        }
    }

    [Serializable]
    public class DirectorySizeMonitorItemModel : DirectoryItemModel
    {
        public DiskMonitorSizeModel WarningSizeModel { get; set; } = new DiskMonitorSizeModel();
        public DiskMonitorSizeModel CriticalSizeModel { get; set; } = new DiskMonitorSizeModel();
        public CountMonitorModel WarningFileCountModel { get; set; } = new CountMonitorModel();
        public CountMonitorModel CriticalFileCountModel { get; set; } = new CountMonitorModel();

        public DirectorySizeMonitorItemModel() { }
        public DirectorySizeMonitorItemModel(string name) : base(name) { }
        public DirectorySizeMonitorItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            WarningSizeModel = new DiskMonitorSizeModel(br);
            CriticalSizeModel = new DiskMonitorSizeModel(br);
            WarningFileCountModel = new CountMonitorModel(br);
            CriticalFileCountModel = new CountMonitorModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WarningSizeModel.SerializeOut(bw);
            CriticalSizeModel.SerializeOut(bw);
            WarningFileCountModel.SerializeOut(bw);
            CriticalFileCountModel.SerializeOut(bw);
        }
    }

    [Serializable]
    public class DirectorySizeMonitorModel : DirectorySystemBaseModel<DirectorySizeMonitorItemModel>
    {
        public DirectorySizeMonitorModel() { }
        public DirectorySizeMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.DirectorySize;
    }

    [Serializable]
    public class DirectoryCleanerItemModel : DirectoryItemModel
    {
        /// <summary>
        /// Files last modified more than this many days ago are deleted; 0 deletes every match.
        /// </summary>
        public ushort TargetMaxDays { get; set; }

        public DirectoryCleanerItemModel() { }
        public DirectoryCleanerItemModel(string name) : base(name) { }
        public DirectoryCleanerItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            TargetMaxDays = br.ReadUInt16();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(TargetMaxDays);
        }
    }

    [Serializable]
    public class DirectoryCleanerModel : DirectorySystemBaseModel<DirectoryCleanerItemModel>
    {
        public DirectoryCleanerModel() { }
        public DirectoryCleanerModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.DirectoryCleaner;
    }

    /// <summary>
    /// Which attributes of each file the integrity monitor compares with the baseline.
    /// </summary>
    [Serializable]
    public class FileIntegrityMonitorItemModel : DirectoryItemModel
    {
        public bool Created { get; set; }
        public bool Modified { get; set; }
        public bool Accessed { get; set; }
        public bool ReadOnly { get; set; }
        public bool Hidden { get; set; }
        public bool Size { get; set; }
        public bool Contents { get; set; }
        public bool ContentsHash { get; set; }
        public bool Permissions { get; set; }

        public FileIntegrityMonitorItemModel() { }
        public FileIntegrityMonitorItemModel(string name) : base(name) { }
        public FileIntegrityMonitorItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Created = br.ReadBoolean();
            Modified = br.ReadBoolean();
            Accessed = br.ReadBoolean();
            ReadOnly = br.ReadBoolean();
            Hidden = br.ReadBoolean();
            Size = br.ReadBoolean();
            Contents = br.ReadBoolean();
            ContentsHash = br.ReadBoolean();
            Permissions = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Created);
            bw.Write(Modified);
            bw.Write(Accessed);
            bw.Write(ReadOnly);
            bw.Write(Hidden);
            bw.Write(Size);
            bw.Write(Contents);
            bw.Write(ContentsHash);
            bw.Write(Permissions);
        }
    }

    [Serializable]
    public class FileIntegrityMonitorModel : DirectorySystemBaseModel<FileIntegrityMonitorItemModel>
    {
        public FileIntegrityMonitorModel() { }
        public FileIntegrityMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.FileIntegrity;
    }

    [Serializable]
    public class FileMonitorItemModel : DirectoryItemModel
    {
        public DiskMonitorSizeModel WarningSizeModel { get; set; } = new DiskMonitorSizeModel();
        public DiskMonitorSizeModel CriticalSizeModel { get; set; } = new DiskMonitorSizeModel();
        public IdleRulesModel WarningIdleRulesModel { get; set; } = new IdleRulesModel();
        public IdleRulesModel CriticalIdleRulesModel { get; set; } = new IdleRulesModel();

        public FileMonitorItemModel() { }
        public FileMonitorItemModel(string name) : base(name) { }
        public FileMonitorItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            WarningSizeModel = new DiskMonitorSizeModel(br);
            CriticalSizeModel = new DiskMonitorSizeModel(br);
            WarningIdleRulesModel = new IdleRulesModel(br);
            CriticalIdleRulesModel = new IdleRulesModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WarningSizeModel.SerializeOut(bw);
            CriticalSizeModel.SerializeOut(bw);
            WarningIdleRulesModel.SerializeOut(bw);
            CriticalIdleRulesModel.SerializeOut(bw);
        }
    }

    [Serializable]
    public class FileMonitorModel : DirectorySystemBaseModel<FileMonitorItemModel>
    {
        public FileMonitorModel() { }
        public FileMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.FileMonitor;
    }

    /// <summary>
    /// Deletes temporary files not written for MaxDays days, system-wide and per user.
    /// </summary>
    [Serializable]
    public class DeleteTempFilesModel : BaseTemplateTypeModel
    {
        public ushort MaxDays { get; set; } = 7;
        public bool DeleteSystemFiles { get; set; } = true;
        public bool DeleteUserFiles { get; set; } = true;

        public DeleteTempFilesModel() { }
        public DeleteTempFilesModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.DeleteTempFiles;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            MaxDays = br.ReadUInt16();
            DeleteSystemFiles = br.ReadBoolean();
            DeleteUserFiles = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(MaxDays);
            bw.Write(DeleteSystemFiles);
            bw.Write(DeleteUserFiles);
        }
    }

    /// <summary>
    /// Reads one performance counter and checks it against a warning and a critical threshold.
    /// </summary>
    [Serializable]
    public class PerformanceCounterMonitorModel : BaseTemplateTypeModel
    {
        public string Category { get; set; }
        public string Instance { get; set; }
        public string Counter { get; set; }
        public FloatThresholdModel WarningThresholdModel { get; set; } = new FloatThresholdModel();
        public FloatThresholdModel CriticalThresholdModel { get; set; } = new FloatThresholdModel();

        public PerformanceCounterMonitorModel() { }
        public PerformanceCounterMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.PerformanceCounter;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Category = br.ReadString();
            Instance = br.ReadString();
            Counter = br.ReadString();
            WarningThresholdModel = new FloatThresholdModel(br);
            CriticalThresholdModel = new FloatThresholdModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Category);
            bw.WriteString(Instance);
            bw.WriteString(Counter);
            WarningThresholdModel.SerializeOut(bw);
            CriticalThresholdModel.SerializeOut(bw);
        }
    }
}
