using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Event logs watched for matching entries. A missing log is an error unless IgnoreNotFoundErrors is set.
    /// </summary>
    [Serializable]
    public class EventLogMonitorModel : BaseModel
    {
        public ListModel<EventLogMonitorItemModel> ItemModels { get; set; } = new ListModel<EventLogMonitorItemModel>();
        public bool IgnoreNotFoundErrors { get; set; }

        public EventLogMonitorModel() { }
        public EventLogMonitorModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ItemModels = new ListModel<EventLogMonitorItemModel>(br);
            IgnoreNotFoundErrors = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            ItemModels.SerializeOut(bw);
            bw.Write(IgnoreNotFoundErrors);
        }
    }
}
