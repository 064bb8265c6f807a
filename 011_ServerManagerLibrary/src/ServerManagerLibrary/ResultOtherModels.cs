using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The SNMP variable the SNMP get monitor read (null when the read failed).
    /// </summary>
    [Serializable]
    public class SnmpGetMonitorResultModel : BaseResultModel
    {
        /// <summary>The name the template shows the variable under.</summary>
        public string Name { get; set; }
        public SnmpVariableModel Variable { get; set; }

        public SnmpGetMonitorResultModel() { }
        public SnmpGetMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Name = ReadNullableString(br);
            Variable = br.ReadBoolean() ? new SnmpVariableModel(br) : null;
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WriteNullableString(bw, Name);
            bw.Write(Variable != null);
            Variable?.SerializeOut(bw);
        }
    }

    /// <summary>
    /// An SNMP value read live for the console: the variable, its value as text and how the
    /// read went.
    /// </summary>
    [Serializable]
    public class SnmpValueModel : BaseModel
    {
        public string Oid { get; set; }
        public string Name { get; set; }
        public EvriVio.SnmpDataTypes DataType { get; set; }
        public string Value { get; set; }
        public ResultState State { get; set; }
        public string Message { get; set; }

        public SnmpValueModel() { }
        public SnmpValueModel(BinaryReader br) : base(br) { }

        public SnmpValueModel(SnmpGetMonitorResultModel rm)
        {
            Name = rm.Name;
            Oid = rm.Variable?.Oid;
            DataType = rm.Variable?.DataType ?? default(EvriVio.SnmpDataTypes);
            Value = rm.Variable?.Value;
            State = rm.EffectiveState;
            Message = rm.DisplayMessage;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Oid = br.ReadString();
            Name = br.ReadString();
            DataType = (EvriVio.SnmpDataTypes)br.ReadByte();
            Value = br.ReadString();
            State = (ResultState)br.ReadByte();
            Message = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Oid);
            bw.WriteString(Name);
            bw.Write((byte)DataType);
            bw.WriteString(Value);
            bw.Write((byte)State);
            bw.WriteString(Message);
        }
    }

    /// <summary>
    /// What the SNMP trap monitor saw: the traps received from the host, those that matched the
    /// filter, and the last match.
    /// </summary>
    [Serializable]
    public class SnmpTrapMonitorResultModel : BaseResultModel
    {
        public uint Received { get; set; }
        public uint Matched { get; set; }
        public DateTime? LastTrapDT { get; set; }
        /// <summary>The OID of the last trap that matched.</summary>
        public string LastTrapOid { get; set; }

        public SnmpTrapMonitorResultModel() { }
        public SnmpTrapMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Received = br.ReadUInt32();
            Matched = br.ReadUInt32();
            LastTrapDT = br.ReadNullableDateTime();
            LastTrapOid = ReadNullableString(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Received);
            bw.Write(Matched);
            bw.WriteNullableDateTime(LastTrapDT);
            WriteNullableString(bw, LastTrapOid);
        }
    }

    /// <summary>
    /// What the SNMP trap consolidation stored: the traps received from the host and saved to
    /// the repository, and when the last one came.
    /// </summary>
    [Serializable]
    public class SnmpTrapConsolidationResultModel : ResultModel
    {
        public uint Received { get; set; }
        public uint Saved { get; set; }
        public DateTime? LastMessageDT { get; set; }

        public SnmpTrapConsolidationResultModel() { }
        public SnmpTrapConsolidationResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Received = br.ReadUInt32();
            Saved = br.ReadUInt32();
            LastMessageDT = br.ReadNullableDateTime();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Received);
            bw.Write(Saved);
            bw.WriteNullableDateTime(LastMessageDT);
        }
    }

    /// <summary>
    /// A result with the resources of a process (or of a service's process) as named values, and
    /// the properties sent with the actions (MetaData, not stored).
    /// </summary>
    [Serializable]
    public class Win32ProcessMonitorResultModel : BaseResultModel
    {
        public Dictionary<string, VariableModel> Values { get; set; } = new Dictionary<string, VariableModel>();
        public Dictionary<string, object> MetaData { get; set; }

        public Win32ProcessMonitorResultModel() { }
        public Win32ProcessMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            var count = br.ReadInt32();
            Values = new Dictionary<string, VariableModel>(count);
            for (int i = 0; i < count; i++)
            {
                var value = new VariableModel(br);
                Values[value.Name] = value;
            }
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Values?.Count ?? 0);
            if (Values != null)
            {
                foreach (var value in Values.Values)
                    value.SerializeOut(bw);
            }
        }
    }

    /// <summary>
    /// The user accounts of the directory that are locked out (one item per account); the state
    /// is the worst of the items'.
    /// </summary>
    [Serializable]
    public class AccountLockoutMonitorResultModel : BaseCollectionResultModel
    {
        public AccountLockoutMonitorResultModel() { }
        public AccountLockoutMonitorResultModel(BinaryReader br) : base(br) { }

        /// <summary>The accounts, as "a, b, c".</summary>
        public string CommaSeperatedKeys => string.Join(", ", ResultItems.Select(i => i.ResultModel).OfType<IKeyedResultModel>().Select(k => k.Key));
    }

    /// <summary>
    /// An account of the account lockout monitor: locked (since LockoutTime) or unlocked.
    /// </summary>
    [Serializable]
    public class AccountLockoutMonitorItemResultModel : BaseKeyResultModel
    {
        public bool IsLocked { get; set; }
        public DateTime? LockoutTime { get; set; }

        public AccountLockoutMonitorItemResultModel() { }
        public AccountLockoutMonitorItemResultModel(string key) : base(key) { }
        public AccountLockoutMonitorItemResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            IsLocked = br.ReadBoolean();
            LockoutTime = br.ReadNullableDateTime();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(IsLocked);
            bw.WriteNullableDateTime(LockoutTime);
        }
    }

    /// <summary>
    /// The user accounts the directory holds, and those added or removed since the previous run.
    /// </summary>
    [Serializable]
    public class ADUserIntegrityMonitorResultModel : BaseResultModel
    {
        public List<string> Users { get; set; } = new List<string>();
        public List<string> Added { get; set; } = new List<string>();
        public List<string> Removed { get; set; } = new List<string>();

        public ADUserIntegrityMonitorResultModel() { }
        public ADUserIntegrityMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Users = br.ReadStrings().ToList();
            Added = br.ReadStrings().ToList();
            Removed = br.ReadStrings().ToList();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Users.ToArray());
            bw.Write(Added.ToArray());
            bw.Write(Removed.ToArray());
        }
    }

    /// <summary>
    /// A disk's fragmentation, as the defrag analysis gives it.
    /// </summary>
    [Serializable]
    public class DefragMonitorItemResultModel : BaseKeyResultModel
    {
        public bool DefragRecommended { get; set; }
        public uint FilePercentFragmentation { get; set; }
        public uint TotalPercentFragmentation { get; set; }

        public DefragMonitorItemResultModel() { }
        public DefragMonitorItemResultModel(string key) : base(key) { }
        public DefragMonitorItemResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DefragRecommended = br.ReadBoolean();
            FilePercentFragmentation = br.ReadUInt32();
            TotalPercentFragmentation = br.ReadUInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(DefragRecommended);
            bw.Write(FilePercentFragmentation);
            bw.Write(TotalPercentFragmentation);
        }
    }

    /// <summary>
    /// The value a database monitor's query gave (the first column of the first row), the rows
    /// it read and how long it took.
    /// </summary>
    [Serializable]
    public class DatabaseMonitorResultModel : BaseResultModel
    {
        public string Value { get; set; }
        public int RowCount { get; set; }
        public long ResponseTime { get; set; }

        public DatabaseMonitorResultModel() { }
        public DatabaseMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Value = ReadNullableString(br);
            RowCount = br.ReadInt32();
            ResponseTime = br.ReadInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WriteNullableString(bw, Value);
            bw.Write(RowCount);
            bw.Write(ResponseTime);
        }
    }

    /// <summary>
    /// The exit code and output of the program a task function ran.
    /// </summary>
    [Serializable]
    public class TaskFunctionResultModel : BaseResultModel
    {
        public int? ExitCode { get; set; }
        public string Output { get; set; }

        public TaskFunctionResultModel() { }
        public TaskFunctionResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ExitCode = br.ReadNullableInt32();
            Output = ReadNullableString(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ExitCode);
            WriteNullableString(bw, Output);
        }
    }

    /// <summary>
    /// What a retention run truncated in one log of the repository (Key names the log): the
    /// entries deleted from it and, for the archive, the entries moved there and deleted from it.
    /// </summary>
    [Serializable]
    public abstract class BaseLogRetentionResultModel : ResultModel, IKeyedResultModel
    {
        public string Key { get; set; }
        public long Deleted { get; set; }
        public long Archived { get; set; }
        public long ArchiveDeleted { get; set; }

        protected BaseLogRetentionResultModel() { }
        protected BaseLogRetentionResultModel(string key) { Key = key; }
        protected BaseLogRetentionResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Key = ReadNullableString(br);
            Deleted = br.ReadInt64();
            Archived = br.ReadInt64();
            ArchiveDeleted = br.ReadInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WriteNullableString(bw, Key);
            bw.Write(Deleted);
            bw.Write(Archived);
            bw.Write(ArchiveDeleted);
        }
    }

    [Serializable]
    public class EventLogRetentionResultModel : BaseLogRetentionResultModel
    {
        public EventLogRetentionResultModel() { }
        public EventLogRetentionResultModel(string key) : base(key) { }
        public EventLogRetentionResultModel(BinaryReader br) : base(br) { }
    }

    [Serializable]
    public class SyslogRetentionResultModel : BaseLogRetentionResultModel
    {
        public SyslogRetentionResultModel() { }
        public SyslogRetentionResultModel(string key) : base(key) { }
        public SyslogRetentionResultModel(BinaryReader br) : base(br) { }
    }

    [Serializable]
    public class GraphAuditLogRetentionResultModel : BaseLogRetentionResultModel
    {
        public GraphAuditLogRetentionResultModel() { }
        public GraphAuditLogRetentionResultModel(string key) : base(key) { }
        public GraphAuditLogRetentionResultModel(BinaryReader br) : base(br) { }
    }

    /// <summary>A text log's retention: Key is the log, FileName the file it is stored under.</summary>
    [Serializable]
    public class TextLogRetentionResultModel : BaseLogRetentionResultModel
    {
        public string FileName { get; set; }

        public TextLogRetentionResultModel() { }
        public TextLogRetentionResultModel(string key) : base(key) { FileName = key; }
        public TextLogRetentionResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FileName = ReadNullableString(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WriteNullableString(bw, FileName);
        }
    }

    /// <summary>
    /// The bound of health a result's state is compared with: a state above Error is an alert
    /// that can be cleared (Warning, Critical, Error).
    /// </summary>
    public static class HealthStatusType
    {
        public const ResultState Error = ResultState.Triggered;
    }
}
