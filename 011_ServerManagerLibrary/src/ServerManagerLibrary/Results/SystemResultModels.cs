using System;
using System.Collections.Generic;
using System.IO;
using XPlatformShared.Formatting;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Disk space monitor and inventory: one item result per disk.
    /// </summary>
    [Serializable]
    public class DiskSpaceMonitorResultModel : BaseListCollectionResultModel
    {
        public DiskSpaceMonitorResultModel() { }
        public DiskSpaceMonitorResultModel(BinaryReader br) : base(br) { }
    }

    /// <summary>
    /// Size and use of one disk, keyed by its name (e.g. "C:").
    /// </summary>
    [Serializable]
    public class DiskSpaceMonitorItemResultModel : BaseItemResultModel
    {
        public string FriendlyName { get; set; }
        public ulong Size { get; set; }
        public ulong UsedSpace { get; set; }
        public ulong FreeSpace { get; set; }
        public double PercentUsed { get; set; }
        public double PercentFree { get; set; }

        public DiskSpaceMonitorItemResultModel() { }
        public DiskSpaceMonitorItemResultModel(string name) : base(name, name) { }
        public DiskSpaceMonitorItemResultModel(BinaryReader br) : base(br) { }

        public string SizeString => BinarySize.Format(Size);
        public string UsedSpaceString => BinarySize.Format(UsedSpace);
        public string FreeSpaceString => BinarySize.Format(FreeSpace);

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FriendlyName = ReadNullableString(br);
            Size = br.ReadUInt64();
            UsedSpace = br.ReadUInt64();
            FreeSpace = br.ReadUInt64();
            PercentUsed = br.ReadDouble();
            PercentFree = br.ReadDouble();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WriteNullableString(bw, FriendlyName);
            bw.Write(Size);
            bw.Write(UsedSpace);
            bw.Write(FreeSpace);
            bw.Write(PercentUsed);
            bw.Write(PercentFree);
        }
    }

    /// <summary>
    /// The processor of a host and its average load in percent.
    /// </summary>
    [Serializable]
    public class CpuMonitorResultModel : BaseResultModel, IKeyedResultModel
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Architecture { get; set; }
        public uint MaxClockSpeed { get; set; }
        public uint NumberOfCores { get; set; }
        public byte Value { get; set; }

        public CpuMonitorResultModel() { }
        public CpuMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Key = ReadNullableString(br);
            Name = ReadNullableString(br);
            Architecture = ReadNullableString(br);
            MaxClockSpeed = br.ReadUInt32();
            NumberOfCores = br.ReadUInt32();
            Value = br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WriteNullableString(bw, Key);
            WriteNullableString(bw, Name);
            WriteNullableString(bw, Architecture);
            bw.Write(MaxClockSpeed);
            bw.Write(NumberOfCores);
            bw.Write(Value);
        }
    }

    /// <summary>
    /// Physical memory of a host in bytes, and its load in percent.
    /// </summary>
    [Serializable]
    public class MemoryMonitorResultModel : BaseResultModel, IKeyedResultModel
    {
        public ulong Total { get; set; }
        public ulong Free { get; set; }
        public uint Load { get; set; }
        /// <summary>Names the host's memory in a collection result.</summary>
        public string Key { get; set; }

        public MemoryMonitorResultModel() { }
        public MemoryMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Total = br.ReadUInt64();
            Free = br.ReadUInt64();
            Load = br.ReadUInt32();
            Key = ReadNullableString(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Total);
            bw.Write(Free);
            bw.Write(Load);
            WriteNullableString(bw, Key);
        }
    }

    /// <summary>
    /// What a temporary-files cleanup deleted; a count stays null when that kind of file was not
    /// to be deleted.
    /// </summary>
    [Serializable]
    public class DeleteTempFilesResultModel : BaseResultModel
    {
        public int? NumberOfSystemFilesDeleted { get; set; }
        public ulong? SizeOfSystemFilesDeleted { get; set; }
        public int? NumberOfUserFilesDeleted { get; set; }
        public ulong? SizeOfUserFilesDeleted { get; set; }

        public DeleteTempFilesResultModel() { }
        public DeleteTempFilesResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            NumberOfSystemFilesDeleted = br.ReadNullableInt32();
            SizeOfSystemFilesDeleted = br.ReadNullableUInt64();
            NumberOfUserFilesDeleted = br.ReadNullableInt32();
            SizeOfUserFilesDeleted = br.ReadNullableUInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(NumberOfSystemFilesDeleted);
            bw.Write(SizeOfSystemFilesDeleted);
            bw.Write(NumberOfUserFilesDeleted);
            bw.Write(SizeOfUserFilesDeleted);
        }
    }

    /// <summary>
    /// The value a performance counter gave.
    /// </summary>
    [Serializable]
    public class PerformanceCounterMonitorResultModel : BaseResultModel
    {
        public float? Value { get; set; }

        public PerformanceCounterMonitorResultModel() { }
        public PerformanceCounterMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Value = br.ReadNullableFloat();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Value);
        }
    }
}
