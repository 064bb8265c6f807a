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
    public class SyslogConsolidationModel : BaseModel, IColumnsModel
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

namespace ServerManagerLibrary
{
    /// <summary>
    /// Why a text log file fired; several can hold at once. The other spellings are aliases.
    /// </summary>
    [Flags]
    public enum TextLogMonitorTriggerTypes : byte
    {
        None = 0,
        /// <summary>An entry matched a filter.</summary>
        Filter = 1,
        /// <summary>The file is larger than its maximum.</summary>
        Maximum = 2,
        /// <summary>The file grew or shrank by more than its delta.</summary>
        Delta = 4,
        /// <summary>The file has not changed for longer than its idle time.</summary>
        Idle = 8,
        /// <summary>A size threshold of the file fired.</summary>
        Threshold = 16,

        INCLUDE_ENTRIES_MATCHED = Filter,
    }
}

namespace ServerManagerLibrary
{
    /// <summary>
    /// The size limits of a watched file: a maximum size and a largest change between two runs,
    /// each in bytes (of a unit) or in percent.
    /// </summary>
    [Serializable]
    public class FileSizeModel : BaseModel
    {
        public bool MaxEnabled { get; set; }
        public decimal MaxThreshold { get; set; }
        public SizeThresholdUnitTypes MaxUnits { get; set; } = SizeThresholdUnitTypes.MB;
        public bool DeltaEnabled { get; set; }
        public decimal DeltaThreshold { get; set; }
        public SizeThresholdUnitTypes DeltaUnits { get; set; } = SizeThresholdUnitTypes.Percent;

        public FileSizeModel() { }
        public FileSizeModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            MaxEnabled = br.ReadBoolean();
            MaxThreshold = br.ReadDecimal();
            MaxUnits = (SizeThresholdUnitTypes)br.ReadByte();
            DeltaEnabled = br.ReadBoolean();
            DeltaThreshold = br.ReadDecimal();
            DeltaUnits = (SizeThresholdUnitTypes)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(MaxEnabled);
            bw.Write(MaxThreshold);
            bw.Write((byte)MaxUnits);
            bw.Write(DeltaEnabled);
            bw.Write(DeltaThreshold);
            bw.Write((byte)DeltaUnits);
        }
    }
}
