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
    public class DiskSpaceMonitorItemResultModel : BaseKeyResultModel
    {
        public string FriendlyName { get; set; }
        public ulong Size { get; set; }
        public ulong UsedSpace { get; set; }
        public ulong FreeSpace { get; set; }
        public double PercentUsed { get; set; }
        public double PercentFree { get; set; }
        /// <summary>The used space of the previous run, which the change is measured from.</summary>
        public ulong LastKnownUsedSpace { get; set; }
        /// <summary>The change of the used space since the previous run, in bytes and in percent of the size.</summary>
        public long DeltaSize { get; set; }
        public int DeltaPercent { get; set; }
        /// <summary>The kind of the disk's file system.</summary>
        public FileSystemItemTypes FileSystemType { get; set; }

        public DiskSpaceMonitorItemResultModel() { }
        public DiskSpaceMonitorItemResultModel(string name) : base(name, name) { }
        public DiskSpaceMonitorItemResultModel(BinaryReader br) : base(br) { }

        public string SizeString => BinarySize.Format(Size);
        public string UsedSpaceString => BinarySize.Format(UsedSpace);
        public string FreeSpaceString => BinarySize.Format(FreeSpace);
        public string PercentUsedString => $"{PercentUsed:0.#}%";
        public string PercentFreeString => $"{PercentFree:0.#}%";
        public string LastKnownUsedSpaceString => BinarySize.Format(LastKnownUsedSpace);
        /// <summary>The change in used space since the last run, signed ("-2 MB" when it shrank).</summary>
        public string DeltaSizeString => (DeltaSize < 0 ? "-" : "") + BinarySize.Format((ulong)Math.Abs(DeltaSize));
        public string DeltaPercentString => $"{DeltaPercent}%";

        /// <summary>
        /// The row of a disks table by column key ({LEVEL_IMG}, STATUS, NAME, FREE, GAUGE, USED,
        /// TOTAL, MESSAGE); an unknown key gives an empty cell.
        /// </summary>
        public object[] ToRow(XPlatformShared.Data.DataTableEx dt)
        {
            var row = new List<object>();
            foreach (var column in dt.Columns)
            {
                switch (column.Key)
                {
                    case "{LEVEL_IMG}": row.Add(State.ToLevel()); break;
                    case "STATUS": row.Add(State.ToString()); break;
                    case "NAME": row.Add(Caption ?? Key); break;
                    case "FREE": row.Add(FreeSpace); break;
                    case "GAUGE": row.Add(PercentUsed); break;
                    case "USED": row.Add(UsedSpace); break;
                    case "TOTAL": row.Add(Size); break;
                    case "MESSAGE": row.Add(Message); break;
                    default: row.Add(null); break;
                }
            }
            return row.ToArray();
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FriendlyName = ReadNullableString(br);
            Size = br.ReadUInt64();
            UsedSpace = br.ReadUInt64();
            FreeSpace = br.ReadUInt64();
            PercentUsed = br.ReadDouble();
            PercentFree = br.ReadDouble();
            LastKnownUsedSpace = br.ReadUInt64();
            DeltaSize = br.ReadInt64();
            DeltaPercent = br.ReadInt32();
            FileSystemType = (FileSystemItemTypes)br.ReadByte();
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
            bw.Write(LastKnownUsedSpace);
            bw.Write(DeltaSize);
            bw.Write(DeltaPercent);
            bw.Write((byte)FileSystemType);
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
        /// <summary>The processes using the most processor time, by average.</summary>
        public List<CpuMonitorProcessModel> Processes { get; set; }

        public CpuMonitorResultModel() { }
        public CpuMonitorResultModel(BinaryReader br) : base(br) { }
        public CpuMonitorResultModel(string key) { Key = key; }

        /// <summary>Whether the processor's details have been read.</summary>
        public bool IsDataValid => !string.IsNullOrEmpty(Name) && NumberOfCores > 0;

        public string ValueString => $"{Value}%";
        /// <summary>The unused share of the processor, e.g. "75%" at a load of 25%.</summary>
        public string FreeString => $"{100 - Value}%";
        /// <summary>The message of a run that fired: the result's message.</summary>
        public string TriggerMessage => Message;
        public string MaxClockSpeedString => $"{MaxClockSpeed} MHz";
        public string NumberOfCoresString => NumberOfCores.ToString();

        /// <summary>Takes over the processor's details (name, architecture, speed, cores).</summary>
        public void CopyDetail(CpuMonitorResultModel model)
        {
            if (model == null)
                return;
            Name = model.Name;
            Architecture = model.Architecture;
            MaxClockSpeed = model.MaxClockSpeed;
            NumberOfCores = model.NumberOfCores;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Key = ReadNullableString(br);
            Name = ReadNullableString(br);
            Architecture = ReadNullableString(br);
            MaxClockSpeed = br.ReadUInt32();
            NumberOfCores = br.ReadUInt32();
            Value = br.ReadByte();
            Processes = ReadProcesses(br, r => new CpuMonitorProcessModel(r));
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
            WriteProcesses(bw, Processes);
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
        /// <summary>The processes using the most memory, by average.</summary>
        public List<MemoryMonitorProcessModel> Processes { get; set; }

        public MemoryMonitorResultModel() { }
        public MemoryMonitorResultModel(BinaryReader br) : base(br) { }
        public MemoryMonitorResultModel(string key) { Key = key; }

        public string ValueString => $"{Load}%";
        /// <summary>Whether the sample was read: a host always has some memory.</summary>
        public bool IsDataValid => Total > 0;
        public uint PercentUsed => Load;
        public string TotalString => BinarySize.Format(Total);
        public string FreeString => BinarySize.Format(Free);
        public string ConsumedString => BinarySize.Format(Total > Free ? Total - Free : 0);

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Total = br.ReadUInt64();
            Free = br.ReadUInt64();
            Load = br.ReadUInt32();
            Key = ReadNullableString(br);
            Processes = ReadProcesses(br, r => new MemoryMonitorProcessModel(r));
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Total);
            bw.Write(Free);
            bw.Write(Load);
            WriteNullableString(bw, Key);
            WriteProcesses(bw, Processes);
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
