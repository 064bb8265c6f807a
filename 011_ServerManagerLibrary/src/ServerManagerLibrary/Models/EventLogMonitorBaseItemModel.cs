/*
 * Keeps, for one event log a template reads, its regular expressions, column layout and filter
 * actions, and stores them after the base item's fields. SerializeOut writes the three in a fixed
 * order that SerializeIn reads back in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// An event log read by a template, with the regular expressions that split its messages into
    /// columns.
    /// </summary>
    [Serializable]
    public class EventLogMonitorBaseItemModel : EventLogBaseItemModel, ILogMonitorItemModel
    {
        /// <summary>
        /// Each of the three starts as an empty object, so SerializeOut can run on a freshly built
        /// item without a null check.
        /// </summary>
        public ListModel<RegExModel> RegExsModel { get; set; } = new ListModel<RegExModel>();
        public ColumnsModel ColumnsModel { get; set; } = new ColumnsModel();
        public ListModel<FilterActionModel> FilterActionModels { get; set; } = new ListModel<FilterActionModel>();
        /// <summary>
        /// Hands both filters, with this item's list, to LogMonitorItemModelHelper, which decides
        /// what is selected.
        /// </summary>
        public List<FilterActionModel> GetFilterActionModels(FilterModel filterModel, FilterModel proximityFilterModel) => LogMonitorItemModelHelper.GetFilterActionModels(FilterActionModels, filterModel, proximityFilterModel);
        public FilterActionModel GetFilterActionModel(FilterActionModel model) => LogMonitorItemModelHelper.GetFilterActionModel(FilterActionModels, model);
        /// <summary>A filter of the log fires when too few entries match ("less than" frequency rules).</summary>
        public bool ContainsLessThanFilterActionModel => FilterActionModels.Items.Any(f => f.FrequencyThresholdModel.ContainsLessThanRules);

        public EventLogMonitorBaseItemModel() { }
        public EventLogMonitorBaseItemModel(string name) : base(name) { }
        public EventLogMonitorBaseItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // Keep this order identical to SerializeOut; reordering only one side misaligns every
            // later field in the stream.
            RegExsModel = new ListModel<RegExModel>(br);
            ColumnsModel = new ColumnsModel(br);
            FilterActionModels = new ListModel<FilterActionModel>(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            RegExsModel.SerializeOut(bw);
            ColumnsModel.SerializeOut(bw);
            FilterActionModels.SerializeOut(bw);
        }
    }
}
