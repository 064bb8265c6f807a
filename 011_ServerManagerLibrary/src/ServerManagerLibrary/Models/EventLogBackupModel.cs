using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Event logs backed up to files; Clear empties each log once its backup is sent.
    /// </summary>
    [Serializable]
    public class EventLogBackupModel : BaseModel
    {
        public ListModel<EventLogBackupItemModel> ItemModels { get; set; } = new ListModel<EventLogBackupItemModel>();
        public bool Clear { get; set; }
        /// <summary>A missing log is then only logged, not reported as an error.</summary>
        public bool IgnoreNotFoundErrors { get; set; }

        public EventLogBackupModel() { }
        public EventLogBackupModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ItemModels = new ListModel<EventLogBackupItemModel>(br);
            Clear = br.ReadBoolean();
            IgnoreNotFoundErrors = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            ItemModels.SerializeOut(bw);
            bw.Write(Clear);
            bw.Write(IgnoreNotFoundErrors);
        }
    }
}
