using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// An event log collected into the repository: how far back the first download reaches, the
    /// filter, batching by hours and whether the log is cleared afterwards.
    /// </summary>
    [Serializable]
    public class EventLogConsolidationItemModel : EventLogMonitorBaseItemModel
    {
        /// <summary>Days the first download reaches back; 0 is the last hour.</summary>
        public ushort InitialDownloadDays { get; set; }
        public uint? FilterId { get; set; }
        public bool Batch { get; set; }
        public int? BatchHours { get; set; }
        public bool Clear { get; set; }
        /// <summary>The retention templates that keep the log's repository copy.</summary>
        public FkIdsModel RetentionIds { get; set; } = new FkIdsModel();

        public EventLogConsolidationItemModel() { }
        public EventLogConsolidationItemModel(string name) : base(name) { }
        public EventLogConsolidationItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            InitialDownloadDays = br.ReadUInt16();
            FilterId = br.ReadNullableUInt32();
            Batch = br.ReadBoolean();
            BatchHours = br.ReadNullableInt32();
            Clear = br.ReadBoolean();
            RetentionIds = new FkIdsModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(InitialDownloadDays);
            bw.Write(FilterId);
            bw.Write(Batch);
            bw.Write(BatchHours);
            bw.Write(Clear);
            RetentionIds.SerializeOut(bw);
        }
    }
}
