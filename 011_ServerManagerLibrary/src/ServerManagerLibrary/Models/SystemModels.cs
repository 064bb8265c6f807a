using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// One process and a measured value: CPU load in percent, or the working set in bytes.
    /// </summary>
    [Serializable]
    public class CpuMonitorProcessModel : BaseModel
    {
        public uint ProcessId { get; set; }
        public string Name { get; set; }
        public int Value { get; set; }

        public CpuMonitorProcessModel() { }
        public CpuMonitorProcessModel(BinaryReader br) : base(br) { }
        /// <summary>The same process with another value (an average over several samples).</summary>
        public CpuMonitorProcessModel(CpuMonitorProcessModel model, int value)
        {
            ProcessId = model.ProcessId;
            Name = model.Name;
            Value = value;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ProcessId = br.ReadUInt32();
            Name = br.ReadString();
            Value = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ProcessId);
            bw.WriteString(Name);
            bw.Write(Value);
        }
    }

    [Serializable]
    public class MemoryMonitorProcessModel : BaseModel
    {
        public uint ProcessId { get; set; }
        public string Name { get; set; }
        public ulong Value { get; set; }

        public MemoryMonitorProcessModel() { }
        public MemoryMonitorProcessModel(BinaryReader br) : base(br) { }
        /// <summary>The same process with another value (an average over several samples).</summary>
        public MemoryMonitorProcessModel(MemoryMonitorProcessModel model, ulong value)
        {
            ProcessId = model.ProcessId;
            Name = model.Name;
            Value = value;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ProcessId = br.ReadUInt32();
            Name = br.ReadString();
            Value = br.ReadUInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ProcessId);
            bw.WriteString(Name);
            bw.Write(Value);
        }
    }

    /// <summary>
    /// The load of one processor at one moment, for the real-time chart.
    /// </summary>
    public class CpuRealTimeModel
    {
        public CpuRealTimeModel(string deviceId, string name, ushort value)
        {
            DeviceId = deviceId;
            Name = name;
            Value = value;
            DateTime = DateTime.Now;
        }

        public string DeviceId { get; }
        public string Name { get; }
        public ushort Value { get; }
        public DateTime DateTime { get; }
    }

    /// <summary>
    /// One logical disk: sizes in bytes.
    /// </summary>
    public class DiskInfoModel
    {
        public string Name { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public DriveTypes DriveType { get; set; }
        public string VolumeName { get; set; }
        public string VolumeSerialNumber { get; set; }
        public string FileSystem { get; set; }
        public ulong Capacity { get; set; }
        public ulong Free { get; set; }

        public ulong Used => Capacity > Free ? Capacity - Free : 0;
        public double PercentUsed => Capacity == 0 ? 0 : Math.Round(100.0 * Used / Capacity, 2);
        public double PercentFree => Capacity == 0 ? 0 : Math.Round(100.0 * Free / Capacity, 2);
    }

    /// <summary>
    /// A file or folder as a file system service lists it.
    /// </summary>
    [Serializable]
    public class FileSystemItemModel : BaseModel
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public bool IsDirectory { get; set; }
        public ulong Size { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime ModifiedTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public FileSystemItemTypes Type { get; set; }
        /// <summary>The file's extension (with its dot), as the sorted files report groups it.</summary>
        public string Extention => Path.GetExtension(Name ?? string.Empty);

        public FileSystemItemModel() { }
        public FileSystemItemModel(BinaryReader br) : base(br) { }

        /// <summary>A folder or drive known only by its name.</summary>
        public FileSystemItemModel(string name, FileSystemItemTypes type)
        {
            Name = name;
            FullName = name;
            Type = type;
            IsDirectory = type == FileSystemItemTypes.Directory || type == FileSystemItemTypes.Drive;
        }

        /// <summary>A file as an FTP or SFTP listing gives it.</summary>
        public FileSystemItemModel(string name, ulong size, DateTime createdTime, DateTime modifiedTime, DateTime lastAccessTime)
        {
            Name = name;
            FullName = name;
            Type = FileSystemItemTypes.File;
            Size = size;
            CreatedTime = createdTime;
            ModifiedTime = modifiedTime;
            LastAccessTime = lastAccessTime;
        }

        /// <summary>
        /// The item as the local file system describes it.
        /// </summary>
        public FileSystemItemModel(FileSystemInfo fsi)
        {
            Name = fsi.Name;
            FullName = fsi.FullName;
            IsDirectory = fsi is DirectoryInfo;
            Type = IsDirectory ? FileSystemItemTypes.Directory : FileSystemItemTypes.File;
            Size = fsi is FileInfo fi ? (ulong)fi.Length : 0;
            CreatedTime = fsi.CreationTime;
            ModifiedTime = fsi.LastWriteTime;
            LastAccessTime = fsi.LastAccessTime;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Name = br.ReadString();
            FullName = br.ReadString();
            IsDirectory = br.ReadBoolean();
            Size = br.ReadUInt64();
            CreatedTime = br.ReadDateTime();
            ModifiedTime = br.ReadDateTime();
            LastAccessTime = br.ReadDateTime();
            Type = (FileSystemItemTypes)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Name);
            bw.WriteString(FullName);
            bw.Write(IsDirectory);
            bw.Write(Size);
            bw.Write(CreatedTime);
            bw.Write(ModifiedTime);
            bw.Write(LastAccessTime);
            bw.Write((byte)Type);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A temporary folder on a host (Name is its access path) and where it comes from.
    /// </summary>
    public class TempFileSystemItemModel : FileSystemItemModel
    {
        public TempFileSystemItemModel(TempDirectoryTypes tempType, string name) : base(name, FileSystemItemTypes.Directory)
        {
            TempType = tempType;
        }

        public TempDirectoryTypes TempType { get; }
    }
}
