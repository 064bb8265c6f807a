using System;
using System.Collections.Generic;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Syslog messages collected into the repository: the columns shown, the expressions that
    /// split a message into them, and the filter a message has to pass (0: none).
    /// </summary>
    [Serializable]
    public class SyslogConsolidationModel : BaseModel
    {
        public ColumnsModel ColumnsModel { get; set; } = new ColumnsModel();
        public ListModel<RegExModel> RegExsModel { get; set; } = new ListModel<RegExModel>();
        public uint FilterId { get; set; }

        public SyslogConsolidationModel() { }
        public SyslogConsolidationModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ColumnsModel = new ColumnsModel(br);
            RegExsModel = new ListModel<RegExModel>(br);
            FilterId = br.ReadUInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            ColumnsModel.SerializeOut(bw);
            RegExsModel.SerializeOut(bw);
            bw.Write(FilterId);
        }
    }

    /// <summary>
    /// Syslog messages watched for entries that match the filters: the columns shown and the
    /// expressions that split a message into them.
    /// </summary>
    [Serializable]
    public class SyslogMonitorModel : BaseModel, ILogMonitorItemModel
    {
        public ColumnsModel ColumnsModel { get; set; } = new ColumnsModel();
        public ListModel<RegExModel> RegExsModel { get; set; } = new ListModel<RegExModel>();
        public ListModel<FilterActionModel> FilterActionModels { get; set; } = new ListModel<FilterActionModel>();
        public List<FilterActionModel> GetFilterActionModels(FilterModel filterModel, FilterModel proximityFilterModel) => LogMonitorItemModelHelper.GetFilterActionModels(FilterActionModels, filterModel, proximityFilterModel);
        public FilterActionModel GetFilterActionModel(FilterActionModel model) => LogMonitorItemModelHelper.GetFilterActionModel(FilterActionModels, model);

        public SyslogMonitorModel() { }
        public SyslogMonitorModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ColumnsModel = new ColumnsModel(br);
            RegExsModel = new ListModel<RegExModel>(br);
            FilterActionModels = new ListModel<FilterActionModel>(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            ColumnsModel.SerializeOut(bw);
            RegExsModel.SerializeOut(bw);
            FilterActionModels.SerializeOut(bw);
        }
    }

    /// <summary>
    /// What the event log monitor did with one log: the download counters, the message of its
    /// trigger, and the newest entries it kept to find duplicates in the next download.
    /// </summary>
    [Serializable]
    public class EventLogMonitorItemResultModel : EventLogConsolidationItemResultModel
    {
        public EventLogMonitorItemResultModel() { }
        public EventLogMonitorItemResultModel(BinaryReader br) : base(br) { }
        public EventLogMonitorItemResultModel(string log) : base(log) { }

        public EventLogMonitorItemResultModel(string log, ResultState state, string message) : base(log)
        {
            State = state;
            Message = message;
        }
    }
}

namespace ServerManagerLibrary
{
    /// <summary>
    /// A log a monitor watches, with the filters it matches entries against and what each filter
    /// fires (FilterActionModels).
    /// </summary>
    public interface ILogMonitorItemModel
    {
        ListModel<FilterActionModel> FilterActionModels { get; }
        List<FilterActionModel> GetFilterActionModels(FilterModel filterModel, FilterModel proximityFilterModel);
        FilterActionModel GetFilterActionModel(FilterActionModel model);
    }

    /// <summary>
    /// The lookups of ILogMonitorItemModel, shared by the log models that implement it.
    /// </summary>
    public static class LogMonitorItemModelHelper
    {
        /// <summary>The filter actions of that filter and proximity filter.</summary>
        public static List<FilterActionModel> GetFilterActionModels(ListModel<FilterActionModel> models, FilterModel filterModel, FilterModel proximityFilterModel)
        {
            var filterId = filterModel?.Id ?? 0;
            var proximityId = proximityFilterModel?.Id;
            return models.Items.FindAll(m => m.FilterId == filterId && (m.ProximityFilterId ?? 0) == (proximityId ?? 0));
        }

        /// <summary>The stored filter action equal to the model (same filters and level), or null.</summary>
        public static FilterActionModel GetFilterActionModel(ListModel<FilterActionModel> models, FilterActionModel model)
        {
            return models.Items.Find(m => FilterActionModel.Equals(m, model));
        }
    }
}
