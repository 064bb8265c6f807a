using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using XPlatformShared;
using XPlatformShared.Data;
using EvriVio;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Reading the columns every log table has (id, date, flag, notes) and the template columns,
    /// from a data reader or a data row.
    /// </summary>
    public static class RepositoryRowReader
    {
        public static bool HasColumn(DbDataReader dr, string name)
        {
            for (int i = 0; i < dr.FieldCount; i++)
            {
                if (string.Equals(dr.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The value of the column, or null when the table has no such column or the value is
        /// NULL.
        /// </summary>
        public static object GetValue(DbDataReader dr, string name)
        {
            if (!HasColumn(dr, name))
                return null;
            object value = dr[name];
            return value is DBNull ? null : value;
        }

        public static object GetValue(DataRow dr, string name)
        {
            if (!dr.Table.Columns.Contains(name))
                return null;
            object value = dr[name];
            return value is DBNull ? null : value;
        }

        /// <summary>
        /// A stored date: ticks (an integer column) or a date value.
        /// </summary>
        public static DateTime ToDateTime(object value)
        {
            switch (value)
            {
                case null: return default(DateTime);
                case DateTime dt: return dt;
                case string s: return DateTime.Parse(s);
                default: return new DateTime(Convert.ToInt64(value));
            }
        }

        public static void ReadBase(BaseEntry entry, Func<string, object> get)
        {
            entry.Id = Convert.ToInt32(get("id") ?? 0);
            object flag = get("flag");
            entry.Flag = flag == null ? default(FlagTypes) : (FlagTypes)Convert.ToByte(flag);
            entry.Notes = get("notes") as string;
        }
    }

    /// <summary>
    /// A row of a table whose columns come from the monitor that wrote it (the monitor history
    /// tables): the fixed columns id, date, flag and notes, the rest as column values.
    /// </summary>
    [Serializable]
    public class DataRowEntry : BaseEntry
    {
        public DateTime Time { get; set; }
        /// <summary>
        /// The data provider name the row was read from when it is not the primary one.
        /// </summary>
        public string Auxiliary { get; set; }

        /// <summary>
        /// The level of the result the row holds (its "level" column), or None.
        /// </summary>
        public Level Level { get; set; }

        public override DateTime Date => Time;

        public DataRowEntry() { }

        public DataRowEntry(DbDataReader dr)
        {
            RepositoryRowReader.ReadBase(this, n => RepositoryRowReader.GetValue(dr, n));
            Time = RepositoryRowReader.ToDateTime(RepositoryRowReader.GetValue(dr, "date"));
            object level = RepositoryRowReader.GetValue(dr, "level");
            Level = level == null ? Level.None : (Level)Convert.ToByte(level);
        }

        public DataRowEntry(string auxiliary, DbDataReader dr) : this(dr)
        {
            Auxiliary = auxiliary;
        }

        public DataRowEntry(DataRow dr)
        {
            RepositoryRowReader.ReadBase(this, n => RepositoryRowReader.GetValue(dr, n));
            Time = RepositoryRowReader.ToDateTime(RepositoryRowReader.GetValue(dr, "date"));
            object level = RepositoryRowReader.GetValue(dr, "level");
            Level = level == null ? Level.None : (Level)Convert.ToByte(level);
        }

        public DataRowEntry(string auxiliary, DataRow dr) : this(dr)
        {
            Auxiliary = auxiliary;
        }
    }

    /// <summary>
    /// Whether a row of a hash-chained table still matches its hashes: Intact (OK), Modified
    /// (its own hash or its link to the previous row no longer matches), or NotHashed (no hash
    /// written).
    /// </summary>
    public enum HashStatusTypes : byte
    {
        Intact = 0,
        Modified = 1,
        NotHashed = 2,

        OK = Intact,
    }

    /// <summary>
    /// A row of a log table checked against its hash chain.
    /// </summary>
    [Serializable]
    public class HashCheckEntry : BaseEntry
    {
        public DateTime Time { get; set; }
        public string Log { get; set; }
        public LogTypes LogType { get; set; }
        public string Auxiliary { get; set; }
        public override string Message { get; set; }
        public HashStatusTypes HashStatus { get; set; }
        public string Database { get; set; }
        public string Table { get; set; }

        public override DateTime Date => Time;

        public HashCheckEntry() { }

        /// <summary>The row for the table's columns, by key; an unknown key gives an empty cell.</summary>
        public object[] ToRow(DataTableEx dt)
        {
            return dt.Columns.Select(c =>
            {
                switch (c.Key)
                {
                    case "TIME": case "DATE": return Time;
                    case "HOST": return Host;
                    case "LOG": return Log;
                    case "STATUS": return HashStatus;
                    case "MESSAGE": return Message;
                    case "DATABASE": return Database;
                    case "TABLE": return Table;
                    case "AUXILIARY": return Auxiliary;
                    case "RECORD_ID": return Id;
                    default: return (object)null;
                }
            }).ToArray();
        }

        public HashCheckEntry(HostLog hostLog, LogTypes logType, DbDataReader dr)
            : this(hostLog, logType, n => RepositoryRowReader.GetValue(dr, n))
        {
        }

        public HashCheckEntry(HostLog hostLog, LogTypes logType, string auxiliary, DbDataReader dr)
            : this(hostLog, logType, dr)
        {
            Auxiliary = auxiliary;
        }

        public HashCheckEntry(HostLog hostLog, LogTypes logType, DataRow dr)
            : this(hostLog, logType, n => RepositoryRowReader.GetValue(dr, n))
        {
        }

        public HashCheckEntry(HostLog hostLog, LogTypes logType, string auxiliary, DataRow dr)
            : this(hostLog, logType, dr)
        {
            Auxiliary = auxiliary;
        }

        private HashCheckEntry(HostLog hostLog, LogTypes logType, Func<string, object> get)
        {
            RepositoryRowReader.ReadBase(this, get);
            Host = hostLog?.Host;
            Log = hostLog?.Log;
            LogType = logType;
            Time = RepositoryRowReader.ToDateTime(get("date"));
            Message = get("message") as string;
        }
    }

    /// <summary>
    /// A row of any log table (event log, syslog, text log, SNMP trap, Graph audit log) in one
    /// shape, for the SIEM report: time, host, log, level, source, message and the template columns.
    /// </summary>
    [Serializable]
    public class SiemEntry : BaseEntry
    {
        public DateTime Time { get; set; }
        public string Log { get; set; }
        public LogTypes LogType { get; set; }
        public string Auxiliary { get; set; }
        public string Level { get; set; }
        public string Source { get; set; }
        public override string Message { get; set; }
        public string Database { get; set; }
        public string Table { get; set; }

        public override DateTime Date => Time;

        public SiemEntry() { }

        /// <summary>
        /// A row of the log's table; the log type decides which columns it has.
        /// </summary>
        public SiemEntry(HostLog hostLog, LogTypes logType, DbDataReader dr, SyslogServerModel syslogServerModel, SnmpTrapServerModel snmpTrapServerModel)
            : this(hostLog, logType, n => RepositoryRowReader.GetValue(dr, n))
        {
        }

        public SiemEntry(HostLog hostLog, LogTypes logType, string auxiliary, DbDataReader dr, SyslogServerModel syslogServerModel, SnmpTrapServerModel snmpTrapServerModel)
            : this(hostLog, logType, dr, syslogServerModel, snmpTrapServerModel)
        {
            Auxiliary = auxiliary;
        }

        /// <summary>
        /// An entry read from a log of the file-system store.
        /// </summary>
        public SiemEntry(HostLog hostLog, CBEventLogEntry e, string auxiliary)
            : this(hostLog, LogTypes.EventLog, e, auxiliary)
        {
            Level = e.Level.ToString();
            Source = e.Source;
            Message = e.Message;
        }

        public SiemEntry(HostLog hostLog, GraphAuditLogEntry e, string auxiliary)
            : this(hostLog, LogTypes.GraphAuditLog, e, auxiliary)
        {
            Level = e.Status;
            Source = e.CorrelationId;
            Message = e.MetaData;
        }

        public SiemEntry(HostLog hostLog, SnmpTrapEntry e, string auxiliary)
            : this(hostLog, LogTypes.SnmpTrap, e, auxiliary)
        {
            Source = e.TrapOid;
            Message = e.Oid + " = " + e.Value;
        }

        public SiemEntry(HostLog hostLog, SyslogEntry e, string auxiliary)
            : this(hostLog, LogTypes.Syslog, e, auxiliary)
        {
            Level = e.Priority.ToString();
            Source = e.Facility.ToString();
            Message = e.Message;
        }

        public SiemEntry(HostLog hostLog, TextLogEntry e, string auxiliary)
            : this(hostLog, LogTypes.TextLog, e, auxiliary)
        {
            Message = e.Message;
        }

        private SiemEntry(HostLog hostLog, LogTypes logType, BaseEntry e, string auxiliary)
        {
            Id = e.Id;
            Host = e.Host ?? hostLog?.Host;
            Log = hostLog?.Log;
            LogType = logType;
            Auxiliary = auxiliary;
            Time = e.Date;
            Flag = e.Flag;
            Notes = e.Notes;
            foreach (var kvp in e.ColumnValueModels)
                ColumnValueModels[kvp.Key] = kvp.Value;
        }

        private SiemEntry(HostLog hostLog, LogTypes logType, Func<string, object> get)
        {
            RepositoryRowReader.ReadBase(this, get);
            Host = get("host") as string ?? hostLog?.Host;
            Log = hostLog?.Log;
            LogType = logType;
            Time = RepositoryRowReader.ToDateTime(get("date"));
            Message = get("message") as string;

            object levelId = get("level_id");
            object priority = get("priority");
            object trapOid = get("trapOid");
            object status = get("status");
            if (levelId != null)
            {
                Level = ((EventLogEntryType)Convert.ToInt32(levelId)).ToString();
                Source = get("source") as string;
            }
            else if (priority != null)
            {
                Level = ((Priority)Convert.ToInt32(priority)).ToString();
                object facility = get("facility");
                Source = facility == null ? null : ((Facility)Convert.ToInt32(facility)).ToString();
            }
            else if (trapOid != null)
            {
                Source = trapOid as string;
                Message = get("oid") + " = " + get("value");
            }
            else if (status != null)
            {
                Level = status as string;
                Source = get("correlationId") as string;
                Message = get("metaData") as string;
            }
        }
    }

    /// <summary>
    /// The values a table viewer filters on: per column, the values that are ticked.
    /// </summary>
    [Serializable]
    public class DataTableFilterModel : BaseModel
    {
        public List<ColumnFilterModel> Items { get; set; } = new List<ColumnFilterModel>();

        public DataTableFilterModel() { }
        public DataTableFilterModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Items = new List<ColumnFilterModel>();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
                Items.Add(new ColumnFilterModel(br));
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
    /// The filter of one column (by its key): the values and whether each is ticked.
    /// </summary>
    [Serializable]
    public class ColumnFilterModel : BaseModel
    {
        public string Key { get; set; }
        public List<ColumnFilterItemModel> Items { get; set; } = new List<ColumnFilterItemModel>();

        public ColumnFilterModel() { }
        public ColumnFilterModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// The column filters something when some of its values are ticked and some are not.
        /// </summary>
        public bool IsEnabled()
        {
            return Items.Any(i => i.Enabled) && Items.Any(i => !i.Enabled);
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Key = br.ReadString();
            Items = new List<ColumnFilterItemModel>();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
                Items.Add(new ColumnFilterItemModel(br));
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Key);
            bw.Write(Items.Count);
            foreach (var item in Items)
                item.SerializeOut(bw);
        }
    }

    [Serializable]
    public class ColumnFilterItemModel : BaseModel
    {
        public string Text { get; set; }
        public bool Enabled { get; set; }

        public ColumnFilterItemModel() { }
        public ColumnFilterItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Text = br.ReadString();
            Enabled = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Text);
            bw.Write(Enabled);
        }
    }
}
