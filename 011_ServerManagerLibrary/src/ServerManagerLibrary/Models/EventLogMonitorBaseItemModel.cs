using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// An event log read by a template, with the regular expressions that split its messages into
    /// columns.
    /// </summary>
    [Serializable]
    public class EventLogMonitorBaseItemModel : EventLogBaseItemModel
    {
        public ListModel<RegExModel> RegExsModel { get; set; } = new ListModel<RegExModel>();
        public ColumnsModel ColumnsModel { get; set; } = new ColumnsModel();

        public EventLogMonitorBaseItemModel() { }
        public EventLogMonitorBaseItemModel(string name) : base(name) { }
        public EventLogMonitorBaseItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            RegExsModel = new ListModel<RegExModel>(br);
            ColumnsModel = new ColumnsModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            RegExsModel.SerializeOut(bw);
            ColumnsModel.SerializeOut(bw);
        }
    }
}
