using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Reads one SNMP variable (Oid) of the host and, when Trigger is on, compares it with Value:
    /// as numbers when both are numbers, otherwise as text (with MatchCase, or as a regular
    /// expression with UseRegEx, where only Equal and NotEqual apply).
    /// </summary>
    [Serializable]
    public class SnmpGetMonitorModel : BaseTemplateTypeModel
    {
        public string Oid { get; set; }
        /// <summary>The name the variable is shown under.</summary>
        public string Name { get; set; }
        public bool Trigger { get; set; }
        public OperandTypes OperandType { get; set; } = OperandTypes.Equal;
        public string Value { get; set; }
        public bool MatchCase { get; set; }
        public bool UseRegEx { get; set; }

        public SnmpGetMonitorModel() { }
        public SnmpGetMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.SnmpGet;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Oid = br.ReadString();
            Name = br.ReadString();
            Trigger = br.ReadBoolean();
            OperandType = (OperandTypes)br.ReadByte();
            Value = br.ReadString();
            MatchCase = br.ReadBoolean();
            UseRegEx = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Oid);
            bw.WriteString(Name);
            bw.Write(Trigger);
            bw.Write((byte)OperandType);
            bw.WriteString(Value);
            bw.Write(MatchCase);
            bw.Write(UseRegEx);
        }
    }

    /// <summary>
    /// Fires the trigger actions on the SNMP traps the trap server receives from the host whose
    /// trap OID is Oid, or, with Recurse, lies below it.
    /// </summary>
    [Serializable]
    public class SnmpTrapMonitorModel : BaseTemplateTypeModel
    {
        public string Oid { get; set; }
        /// <summary>The name the trap is shown under.</summary>
        public string Name { get; set; }
        public bool Recurse { get; set; }

        public SnmpTrapMonitorModel() { }
        public SnmpTrapMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.SnmpTrapMonitor;

        /// <summary>Whether a trap of that OID is one this template watches.</summary>
        public bool IsMatch(string trapOid)
        {
            if (string.IsNullOrEmpty(Oid) || string.IsNullOrEmpty(trapOid))
                return false;
            var oid = Oid.TrimStart('.');
            trapOid = trapOid.TrimStart('.');
            return trapOid == oid || (Recurse && trapOid.StartsWith(oid + ".", StringComparison.Ordinal));
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Oid = br.ReadString();
            Name = br.ReadString();
            Recurse = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Oid);
            bw.WriteString(Name);
            bw.Write(Recurse);
        }
    }

    /// <summary>
    /// A template that reads a directory service (DirectoryServiceId, 0 for the default one).
    /// </summary>
    [Serializable]
    public abstract class BaseDirectoryServiceMonitorModel : BaseTemplateTypeModel
    {
        public uint DirectoryServiceId { get; set; }

        protected BaseDirectoryServiceMonitorModel() { }
        protected BaseDirectoryServiceMonitorModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DirectoryServiceId = br.ReadUInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(DirectoryServiceId);
        }
    }

    /// <summary>
    /// Checks the named user accounts of the directory: an account that is missing, disabled or
    /// locked out is critical.
    /// </summary>
    [Serializable]
    public class ADUserMonitorModel : BaseDirectoryServiceMonitorModel
    {
        public StringListModel UserNames { get; set; } = new StringListModel();

        public ADUserMonitorModel() { }
        public ADUserMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.ADUser;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            UserNames = new StringListModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            UserNames.SerializeOut(bw);
        }
    }

    /// <summary>
    /// Keeps the list of the directory's user accounts and warns when accounts were added or
    /// removed since the previous run.
    /// </summary>
    [Serializable]
    public class ADUserIntegrityMonitorModel : BaseDirectoryServiceMonitorModel
    {
        public ADUserIntegrityMonitorModel() { }
        public ADUserIntegrityMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.ADUserIntegrity;
    }

    /// <summary>
    /// Reports the user accounts of the directory that are locked out, and those unlocked since
    /// the previous run.
    /// </summary>
    [Serializable]
    public class AccountLockoutMonitorModel : BaseDirectoryServiceMonitorModel
    {
        public AccountLockoutMonitorModel() { }
        public AccountLockoutMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.AccountLockout;
    }

    /// <summary>
    /// Analyses the fragmentation of the disks (WMI Win32_Volume.DefragAnalysis): a disk that
    /// Windows recommends to defragment is a warning.
    /// </summary>
    [Serializable]
    public class DefragMonitorModel : BaseDiskMonitorModel<DiskMonitorBaseItemModel>
    {
        public DefragMonitorModel() { }
        public DefragMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.DefragAnalysis;
    }

    /// <summary>
    /// The disk space monitor over the shares of the host: each item names a share (C$, Data, or
    /// (ALL) for every disk share), checked on the disk it lies on.
    /// </summary>
    [Serializable]
    public class DiskSpaceSharesMonitorModel : DiskSpaceMonitorModel
    {
        public DiskSpaceSharesMonitorModel() { }
        public DiskSpaceSharesMonitorModel(BinaryReader br) : base(br) { }
    }

    /// <summary>The database engine a database monitor connects to.</summary>
    public enum DatabaseMonitorTypes : byte
    {
        SqlServer = 0,
        MySql = 1,
        Oracle = 2,
        Odbc = 3,
    }

    /// <summary>
    /// Connects to a database and runs a query; the first column of the first row is the value,
    /// which, when Trigger is on, is compared with Value (as numbers when both are numbers).
    /// </summary>
    [Serializable]
    public class DatabaseMonitorModel : BaseTemplateTypeModel
    {
        public DatabaseMonitorTypes DatabaseType { get; set; }
        /// <summary>The connection string of the engine's client (an ODBC one for Odbc).</summary>
        public string ConnectionString { get; set; }
        public string Query { get; set; }
        /// <summary>Seconds the connection and the query may take.</summary>
        public int Timeout { get; set; } = 30;
        public bool Trigger { get; set; }
        public OperandTypes OperandType { get; set; } = OperandTypes.Equal;
        public string Value { get; set; }

        public DatabaseMonitorModel() { }
        public DatabaseMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Database;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DatabaseType = (DatabaseMonitorTypes)br.ReadByte();
            ConnectionString = CryptographyCommands.Decrypt(br.ReadString());
            Query = br.ReadString();
            Timeout = br.ReadInt32();
            Trigger = br.ReadBoolean();
            OperandType = (OperandTypes)br.ReadByte();
            Value = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)DatabaseType);
            bw.WriteString(CryptographyCommands.Encrypt(ConnectionString));
            bw.WriteString(Query);
            bw.Write(Timeout);
            bw.Write(Trigger);
            bw.Write((byte)OperandType);
            bw.WriteString(Value);
        }
    }

    /// <summary>
    /// How a retention policy truncates the logs of the repository: entries older than MaxDays
    /// are deleted (Days), or moved to the archive, whose entries older than MaxArchiveDays are
    /// deleted when TruncateArchiveEnabled is on (ArchiveSizeExceedsDays).
    /// </summary>
    public enum TruncateOptionTypes : byte
    {
        Days = 0,
        ArchiveSizeExceedsDays = 1,

        MAX_DAYS = Days,
        MAX_ARCHIVE_DAYS = ArchiveSizeExceedsDays,
    }

    /// <summary>
    /// The retention policy of the log repository (template type LogBackup): consolidation items
    /// name it by id (RetentionIds); run on a host, it truncates the host's logs.
    /// </summary>
    [Serializable]
    public class LogRetentionModel : BaseTemplateTypeModel
    {
        public TruncateOptionTypes TruncateOption { get; set; }
        public ushort MaxDays { get; set; } = 30;
        public bool TruncateArchiveEnabled { get; set; }
        public ushort MaxArchiveDays { get; set; } = 365;
        /// <summary>Only the entries that match the filter are truncated (0: all).</summary>
        public uint FilterId { get; set; }

        public LogRetentionModel() { }
        public LogRetentionModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Retention;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            TruncateOption = (TruncateOptionTypes)br.ReadByte();
            MaxDays = br.ReadUInt16();
            TruncateArchiveEnabled = br.ReadBoolean();
            MaxArchiveDays = br.ReadUInt16();
            FilterId = br.ReadUInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)TruncateOption);
            bw.Write(MaxDays);
            bw.Write(TruncateArchiveEnabled);
            bw.Write(MaxArchiveDays);
            bw.Write(FilterId);
        }
    }

    /// <summary>
    /// Runs a program on the service's machine (FileName with Args); a non-zero exit code is an
    /// error.
    /// </summary>
    [Serializable]
    public class TaskFunctionModel : BaseTemplateTypeModel
    {
        public string FileName { get; set; }
        public string Args { get; set; }
        /// <summary>Seconds the program may run before it is stopped (0: no limit).</summary>
        public int Timeout { get; set; }

        public TaskFunctionModel() { }
        public TaskFunctionModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.TaskFunction;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FileName = br.ReadString();
            Args = br.ReadString();
            Timeout = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(FileName);
            bw.WriteString(Args);
            bw.Write(Timeout);
        }
    }
}
