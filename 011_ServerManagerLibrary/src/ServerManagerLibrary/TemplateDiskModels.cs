using System;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Which disks a disk monitor checks: the disks of its items, every disk but those of its
    /// items, or the disk of the current directory.
    /// </summary>
    public enum DiskMonitorScanMethodTypes : byte
    {
        SpecifiedDisks = 0,
        AllInfoButExcluding = 1,
        CurrentDisk = 2,
    }

    /// <summary>
    /// A disk of a disk monitor, by its name (C:, or (ALL)).
    /// </summary>
    [Serializable]
    public class DiskMonitorBaseItemModel : NameItemModel
    {
        public DiskMonitorBaseItemModel() { }
        public DiskMonitorBaseItemModel(string name) : base(name) { }
        public DiskMonitorBaseItemModel(BinaryReader br) : base(br) { }
    }

    /// <summary>
    /// A disk of the disk space monitor, with its warning and critical size limits.
    /// </summary>
    [Serializable]
    public class DiskSpaceMonitorItemModel : DiskMonitorBaseItemModel
    {
        public DiskMonitorSizeModel WarningSizeModel { get; set; } = new DiskMonitorSizeModel();
        public DiskMonitorSizeModel CriticalSizeModel { get; set; } = new DiskMonitorSizeModel();

        public DiskSpaceMonitorItemModel() { }
        public DiskSpaceMonitorItemModel(string name) : base(name) { }
        public DiskSpaceMonitorItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            WarningSizeModel = new DiskMonitorSizeModel(br);
            CriticalSizeModel = new DiskMonitorSizeModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WarningSizeModel.SerializeOut(bw);
            CriticalSizeModel.SerializeOut(bw);
        }
    }

    /// <summary>
    /// A monitor over the disks of a host: its disk items and how they pick the disks.
    /// </summary>
    [Serializable]
    public abstract class BaseDiskMonitorModel<IM> : BaseTemplateTypeModel where IM : DiskMonitorBaseItemModel
    {
        public DiskMonitorScanMethodTypes ScanMethodType { get; set; }
        public ListModel<IM> ItemModels { get; set; } = new ListModel<IM>();

        protected BaseDiskMonitorModel() { }
        protected BaseDiskMonitorModel(BinaryReader br) : base(br) { }

        public override bool UsesManagementScope => true;

        /// <summary>The item of the disk, by name regardless of case, or null.</summary>
        public IM GetDisk(string name)
        {
            return ItemModels.Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ScanMethodType = (DiskMonitorScanMethodTypes)br.ReadByte();
            ItemModels = new ListModel<IM>(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)ScanMethodType);
            ItemModels.SerializeOut(bw);
        }
    }

    /// <summary>
    /// Reads the S.M.A.R.T. status of the disks.
    /// </summary>
    [Serializable]
    public class SmartMonitorModel : BaseDiskMonitorModel<DiskMonitorBaseItemModel>
    {
        public SmartMonitorModel() { }
        public SmartMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.SmartMonitor;
    }
}

namespace ServerManagerLibrary
{
    /// <summary>
    /// The S.M.A.R.T. attributes, by their id; Unknown for ids that are not known.
    /// </summary>
    public enum SMART_Type : byte
    {
        Unknown = 0,
        ReadErrorRate = 1,
        ThroughputPerformance = 2,
        SpinUpTime = 3,
        StartStopCount = 4,
        ReallocatedSectorsCount = 5,
        SeekErrorRate = 7,
        SeekTimePerformance = 8,
        PowerOnHours = 9,
        SpinRetryCount = 10,
        CalibrationRetryCount = 11,
        PowerCycleCount = 12,
        SoftReadErrorRate = 13,
        EndToEndError = 184,
        ReportedUncorrectableErrors = 187,
        CommandTimeout = 188,
        HighFlyWrites = 189,
        AirflowTemperature = 190,
        GSenseErrorRate = 191,
        PowerOffRetractCount = 192,
        LoadCycleCount = 193,
        Temperature = 194,
        HardwareEccRecovered = 195,
        ReallocationEventCount = 196,
        CurrentPendingSectorCount = 197,
        UncorrectableSectorCount = 198,
        UltraDmaCrcErrorCount = 199,
        MultiZoneErrorRate = 200,
        TotalLbasWritten = 241,
        TotalLbasRead = 242,
    }

    /// <summary>
    /// A S.M.A.R.T. attribute of a disk: its normalized value, the worst value seen, the threshold
    /// below which the disk is failing, and the raw value.
    /// </summary>
    [Serializable]
    public class SmartAttributeModel : BaseModel
    {
        public byte Id { get; set; }
        public SMART_Type Type { get; set; }
        public ushort Flags { get; set; }
        public byte Value { get; set; }
        public byte Worst { get; set; }
        public byte Threshold { get; set; }
        public ulong RawValue { get; set; }

        public SmartAttributeModel() { }
        public SmartAttributeModel(BinaryReader br) : base(br) { }

        public string Name => Type == SMART_Type.Unknown ? Id.ToString() : Type.ToString();
        public bool IsFailing => Threshold > 0 && Value <= Threshold;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Id = br.ReadByte();
            Type = (SMART_Type)br.ReadByte();
            Flags = br.ReadUInt16();
            Value = br.ReadByte();
            Worst = br.ReadByte();
            Threshold = br.ReadByte();
            RawValue = br.ReadUInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Id);
            bw.Write((byte)Type);
            bw.Write(Flags);
            bw.Write(Value);
            bw.Write(Worst);
            bw.Write(Threshold);
            bw.Write(RawValue);
        }
    }
}
