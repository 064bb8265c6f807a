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
