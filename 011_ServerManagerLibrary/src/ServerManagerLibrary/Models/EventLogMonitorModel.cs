using System;
using System.IO;
using System.Linq;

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

        /// <summary>The item of the event log (by name); null when the template has none.</summary>
        public EventLogMonitorItemModel GetLog(string log) => ItemModels.Items.FirstOrDefault(i => string.Equals(i.Name, log, StringComparison.OrdinalIgnoreCase));

        public bool ContainsLog(string log) => GetLog(log) != null;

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
