extern alias eventing;
using System;
using eventing::System.Diagnostics.Eventing.Reader;
using System.IO;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// An auto-configuration: on its schedule it walks a directory service (Domain, Path, Recurse)
    /// with a filter, creates a host for each computer found (and removes the hosts that are gone
    /// when RemoveHosts is set), and gives the hosts the assignments of HostAssignmentsModel.
    /// </summary>
    [Serializable]
    public class AutoConfigModel : BaseExecutableModel
    {
        public uint DirectoryServiceId { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public bool Recurse { get; set; }
        public uint FilterId { get; set; }
        public bool RemoveHosts { get; set; }
        public HostAssignmentsModel HostAssignmentsModel { get; set; } = new HostAssignmentsModel();

        public AutoConfigModel() { }
        public AutoConfigModel(BinaryReader br) : base(br) { }

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public AutoConfigModel(AutoConfigModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        public override bool References(BasePkNameModel model)
        {
            return base.References(model) || HostAssignmentsModel.References(model)
                || (model is DirectoryServiceModel && model.Id == DirectoryServiceId)
                || (model is FilterModel && model.Id == FilterId);
        }

        public override void RemoveReferences(BasePkNameModel model)
        {
            base.RemoveReferences(model);
            HostAssignmentsModel.RemoveReferences(model);
            if (model is DirectoryServiceModel && model.Id == DirectoryServiceId)
                DirectoryServiceId = 0;
            if (model is FilterModel && model.Id == FilterId)
                FilterId = 0;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DirectoryServiceId = br.ReadUInt32();
            Domain = br.ReadString();
            Path = br.ReadString();
            Recurse = br.ReadBoolean();
            FilterId = br.ReadUInt32();
            RemoveHosts = br.ReadBoolean();
            HostAssignmentsModel = new HostAssignmentsModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(DirectoryServiceId);
            bw.WriteString(Domain);
            bw.WriteString(Path);
            bw.Write(Recurse);
            bw.Write(FilterId);
            bw.Write(RemoveHosts);
            HostAssignmentsModel.SerializeOut(bw);
        }
    }

    /// <summary>
    /// A Windows service of a host: its name and the name it is shown by.
    /// </summary>
    [Serializable]
    public class ServiceModel : BaseModel
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }

        public ServiceModel() { }
        public ServiceModel(BinaryReader br) : base(br) { }

        public ServiceModel(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Name = br.ReadString();
            DisplayName = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Name);
            bw.WriteString(DisplayName);
        }

        public override string ToString() => DisplayName ?? Name;
    }

    /// <summary>
    /// The properties of an event log of a host: its file, size, record count and times, and how
    /// it is kept (LogMode, maximumSizeInBytes).
    /// </summary>
    [Serializable]
    public class EventLogProperties : BaseModel
    {
        public string LogFilePath { get; set; }
        public long FileSize { get; set; }
        public long RecordCount { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public EventLogMode LogMode { get; set; }
        public long maximumSizeInBytes;

        public EventLogProperties() { }
        public EventLogProperties(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            LogFilePath = br.ReadString();
            FileSize = br.ReadInt64();
            RecordCount = br.ReadInt64();
            CreationTime = new DateTime(br.ReadInt64());
            LastWriteTime = new DateTime(br.ReadInt64());
            LastAccessTime = new DateTime(br.ReadInt64());
            LogMode = (EventLogMode)br.ReadInt32();
            maximumSizeInBytes = br.ReadInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(LogFilePath);
            bw.Write(FileSize);
            bw.Write(RecordCount);
            bw.Write(CreationTime.Ticks);
            bw.Write(LastWriteTime.Ticks);
            bw.Write(LastAccessTime.Ticks);
            bw.Write((int)LogMode);
            bw.Write(maximumSizeInBytes);
        }
    }

    /// <summary>
    /// A table of lines or values sent to the console.
    /// </summary>
    [Serializable]
    public class TableModel : BaseModel
    {
        public DataTableEx DataTable { get; set; }
        /// <summary>Why the table is incomplete; not sent.</summary>
        public Exception Exception { get; set; }

        public TableModel() { }
        public TableModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DataTable = (DataTableEx)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableSerializable(DataTable);
        }
    }
}

namespace ServerManagerLibrary
{
    /// <summary>
    /// How the service signs in to a Unix host over SFTP: port, user, password and an optional
    /// private key file (protected by the password).
    /// </summary>
    [Serializable]
    public class SftpClientModel : BaseModel
    {
        /// <summary>Whether the host's files are reached over SFTP.</summary>
        public bool Enabled { get; set; }
        public uint Port { get; set; } = 22;
        public string User { get; set; }
        public string Pswd { get; set; }
        public string KeyFileName { get; set; }

        public SftpClientModel() { }
        public SftpClientModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Enabled = br.ReadBoolean();
            Port = br.ReadUInt32();
            User = br.ReadString();
            Pswd = CryptographyCommands.Decrypt(br.ReadString());
            KeyFileName = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Enabled);
            bw.Write(Port);
            bw.WriteString(User);
            bw.WriteString(CryptographyCommands.Encrypt(Pswd));
            bw.WriteString(KeyFileName);
        }
    }

    /// <summary>How an FTP connection is secured (the FluentFTP modes, by value).</summary>
    public enum FtpEncryptionModes : byte
    {
        None = 0,
        Implicit = 1,
        Explicit = 2,
    }

    /// <summary>
    /// How the service reaches a host's files over FTP, when Enabled: port, user, password, and
    /// the TLS settings (mode, which channels are encrypted, whether the certificate chain is
    /// checked).
    /// </summary>
    [Serializable]
    public class FtpClientModel : BaseModel
    {
        public bool Enabled { get; set; }
        public uint Port { get; set; } = 21;
        public string User { get; set; }
        public string Pswd { get; set; }
        public bool UseSsl { get; set; }
        public FtpEncryptionModes EncryptionMode { get; set; } = FtpEncryptionModes.Explicit;
        public bool IsDataConnectionEncryption { get; set; } = true;
        public bool IsPlainTextEncryption { get; set; }
        public bool ValidateChain { get; set; } = true;

        public FtpClientModel() { }
        public FtpClientModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Enabled = br.ReadBoolean();
            Port = br.ReadUInt32();
            User = br.ReadString();
            Pswd = CryptographyCommands.Decrypt(br.ReadString());
            UseSsl = br.ReadBoolean();
            EncryptionMode = (FtpEncryptionModes)br.ReadByte();
            IsDataConnectionEncryption = br.ReadBoolean();
            IsPlainTextEncryption = br.ReadBoolean();
            ValidateChain = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Enabled);
            bw.Write(Port);
            bw.WriteString(User);
            bw.WriteString(CryptographyCommands.Encrypt(Pswd));
            bw.Write(UseSsl);
            bw.Write((byte)EncryptionMode);
            bw.Write(IsDataConnectionEncryption);
            bw.Write(IsPlainTextEncryption);
            bw.Write(ValidateChain);
        }
    }
}
