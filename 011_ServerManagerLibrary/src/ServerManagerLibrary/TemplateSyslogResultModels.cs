using System;
using System.IO;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// What the syslog consolidation monitor has done since it started: messages received,
    /// filtered out and saved to the repository, and when the last one came.
    /// </summary>
    [Serializable]
    public class SyslogConsolidationResultModel : BaseResultModel
    {
        public uint Received { get; set; }
        public uint Filtered { get; set; }
        public uint Saved { get; set; }
        public DateTime? LastMessageDT { get; set; }

        public SyslogConsolidationResultModel() { }
        public SyslogConsolidationResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Received = br.ReadUInt32();
            Filtered = br.ReadUInt32();
            Saved = br.ReadUInt32();
            LastMessageDT = br.ReadNullableDateTime();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Received);
            bw.Write(Filtered);
            bw.Write(Saved);
            bw.WriteNullableDateTime(LastMessageDT);
        }
    }

    /// <summary>
    /// What the syslog monitor has done since it started: messages received, filtered out and
    /// that fired a filter, when the last one came, and the message of its last trigger.
    /// </summary>
    [Serializable]
    public class SyslogMonitorResultModel : BaseItemResultModel
    {
        public uint Received { get; set; }
        public uint Filtered { get; set; }
        public uint Triggered { get; set; }
        public DateTime? LastMessageDT { get; set; }

        public SyslogMonitorResultModel() { }
        public SyslogMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Received = br.ReadUInt32();
            Filtered = br.ReadUInt32();
            Triggered = br.ReadUInt32();
            LastMessageDT = br.ReadNullableDateTime();
            TriggerMessage = ReadNullableString(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Received);
            bw.Write(Filtered);
            bw.Write(Triggered);
            bw.WriteNullableDateTime(LastMessageDT);
            WriteNullableString(bw, TriggerMessage);
        }
    }
}
