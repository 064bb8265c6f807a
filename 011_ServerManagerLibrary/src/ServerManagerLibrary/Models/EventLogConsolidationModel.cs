using System;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Event logs collected into the repository. A missing log is an error unless IgnoreNotFoundErrors is set.
    /// </summary>
    [Serializable]
    public class EventLogConsolidationModel : BaseModel
    {
        public ListModel<EventLogConsolidationItemModel> ItemModels { get; set; } = new ListModel<EventLogConsolidationItemModel>();
        public bool IgnoreNotFoundErrors { get; set; }

        public EventLogConsolidationModel() { }
        public EventLogConsolidationModel(BinaryReader br) : base(br) { }

        /// <summary>The item of the event log (by name); null when the template has none.</summary>
        public EventLogConsolidationItemModel GetLog(string log) => ItemModels.Items.FirstOrDefault(i => string.Equals(i.Name, log, StringComparison.OrdinalIgnoreCase));

        public bool ContainsLog(string log) => GetLog(log) != null;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ItemModels = new ListModel<EventLogConsolidationItemModel>(br);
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
