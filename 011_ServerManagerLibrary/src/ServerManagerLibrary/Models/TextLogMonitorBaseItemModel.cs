using System;
using System.Collections.Generic;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A text log file mask ("C:\logs\*.log"): how it is read and split into entries, and the
    /// columns its entries have. Lines up to FirstLineNumber are headers and not split into
    /// columns.
    /// </summary>
    [Serializable]
    public class TextLogMonitorBaseItemModel : BaseModel, ILogMonitorItemModel
    {
        public string Mask { get; set; }
        /// <summary>The mask, by the name the monitors use for every item.</summary>
        public string Name
        {
            get => Mask;
            set => Mask = value;
        }
        public bool WatchSubDirectories { get; set; }
        public ReadMethodTypes ReadMethod { get; set; }
        public int FirstLineNumber { get; set; }
        public EntryPatternModel EntryPatternModel { get; set; } = new EntryPatternModel();
        public ColumnsModel ColumnsModel { get; set; } = new ColumnsModel();
        public ListModel<RegExModel> RegExsModel { get; set; } = new ListModel<RegExModel>();
        public ListModel<FilterActionModel> FilterActionModels { get; set; } = new ListModel<FilterActionModel>();
        public List<FilterActionModel> GetFilterActionModels(FilterModel filterModel, FilterModel proximityFilterModel) => LogMonitorItemModelHelper.GetFilterActionModels(FilterActionModels, filterModel, proximityFilterModel);
        public FilterActionModel GetFilterActionModel(FilterActionModel model) => LogMonitorItemModelHelper.GetFilterActionModel(FilterActionModels, model);

        public TextLogMonitorBaseItemModel() { }
        public TextLogMonitorBaseItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Mask = br.ReadString();
            WatchSubDirectories = br.ReadBoolean();
            ReadMethod = (ReadMethodTypes)br.ReadByte();
            FirstLineNumber = br.ReadInt32();
            EntryPatternModel = new EntryPatternModel(br);
            ColumnsModel = new ColumnsModel(br);
            RegExsModel = new ListModel<RegExModel>(br);
            FilterActionModels = new ListModel<FilterActionModel>(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Mask);
            bw.Write(WatchSubDirectories);
            bw.Write((byte)ReadMethod);
            bw.Write(FirstLineNumber);
            EntryPatternModel.SerializeOut(bw);
            ColumnsModel.SerializeOut(bw);
            RegExsModel.SerializeOut(bw);
            FilterActionModels.SerializeOut(bw);
        }

        public override string ToString()
        {
            return Mask;
        }
    }
}
