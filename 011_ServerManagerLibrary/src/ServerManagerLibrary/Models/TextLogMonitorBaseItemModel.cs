/*
 * Describes one text log file mask for the log monitors: how its files are found and read, how
 * lines become entries and columns, which filters fire actions, and its size and idle limits. Name
 * is an alias of Mask, so the mask serves as the item's name. SerializeOut writes the base fields
 * and then every property in a fixed order, and SerializeIn reads them back in that same order, so
 * the two methods must change together. IdleFileThresholdTicks turns the idle threshold and its
 * unit into ticks.
 */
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
        /// <summary>
        /// Each nested model starts as an empty instance, so a new item never holds null for them;
        /// SerializeIn replaces them with instances read from the stream.
        /// </summary>
        public EntryPatternModel EntryPatternModel { get; set; } = new EntryPatternModel();
        public ColumnsModel ColumnsModel { get; set; } = new ColumnsModel();
        public ListModel<RegExModel> RegExsModel { get; set; } = new ListModel<RegExModel>();
        public ListModel<FilterActionModel> FilterActionModels { get; set; } = new ListModel<FilterActionModel>();
        /// <summary>
        /// Both lookups pass this item's filter action list to LogMonitorItemModelHelper, which
        /// does the matching.
        /// </summary>
        public List<FilterActionModel> GetFilterActionModels(FilterModel filterModel, FilterModel proximityFilterModel) => LogMonitorItemModelHelper.GetFilterActionModels(FilterActionModels, filterModel, proximityFilterModel);
        public FilterActionModel GetFilterActionModel(FilterActionModel model) => LogMonitorItemModelHelper.GetFilterActionModel(FilterActionModels, model);

        /// <summary>The name the log is stored and shown under, instead of the file's name.</summary>
        public string LogicalFileName { get; set; }
        /// <summary>The size limits of the file.</summary>
        public FileSizeModel FileSizeModel { get; set; } = new FileSizeModel();
        /// <summary>Whether the file fires when it has not changed for IdleFileThreshold IdleFileUnits.</summary>
        public bool IdleFileEnabled { get; set; }
        /// <summary>
        /// With these defaults a new item counts as idle after 1 hour, once IdleFileEnabled is set.
        /// </summary>
        public ushort IdleFileThreshold { get; set; } = 1;
        public ClearFrequencyUnits IdleFileUnits { get; set; } = ClearFrequencyUnits.Hours;

        public TextLogMonitorBaseItemModel() { }
        public TextLogMonitorBaseItemModel(BinaryReader br) : base(br) { }

        /// <summary>The idle time, in ticks.</summary>
        public long IdleFileThresholdTicks
        {
            get
            {
                // Minutes and any unit not listed here fall to the default case. Example:
                // IdleFileThreshold 2 with Days gives TimeSpan.FromDays(2).Ticks =
                // 1,728,000,000,000.
                switch (IdleFileUnits)
                {
                    case ClearFrequencyUnits.Hours: return TimeSpan.FromHours(IdleFileThreshold).Ticks;
                    case ClearFrequencyUnits.Days: return TimeSpan.FromDays(IdleFileThreshold).Ticks;
                    // 7 * IdleFileThreshold is int arithmetic and reaches at most 7 * 65535 =
                    // 458745 days, so it does not overflow.
                    case ClearFrequencyUnits.Weeks: return TimeSpan.FromDays(7 * IdleFileThreshold).Ticks;
                    default: return TimeSpan.FromMinutes(IdleFileThreshold).Ticks;
                }
            }
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Mask = br.ReadString();
            WatchSubDirectories = br.ReadBoolean();
            // Enums travel as one byte each, matching the byte casts in SerializeOut.
            ReadMethod = (ReadMethodTypes)br.ReadByte();
            FirstLineNumber = br.ReadInt32();
            EntryPatternModel = new EntryPatternModel(br);
            ColumnsModel = new ColumnsModel(br);
            RegExsModel = new ListModel<RegExModel>(br);
            FilterActionModels = new ListModel<FilterActionModel>(br);
            LogicalFileName = br.ReadString();
            FileSizeModel = new FileSizeModel(br);
            IdleFileEnabled = br.ReadBoolean();
            IdleFileThreshold = br.ReadUInt16();
            // This is the last field read, so a new field must be added at the end here and at the
            // end of SerializeOut.
            IdleFileUnits = (ClearFrequencyUnits)br.ReadByte();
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
            bw.WriteString(LogicalFileName);
            FileSizeModel.SerializeOut(bw);
            bw.Write(IdleFileEnabled);
            bw.Write(IdleFileThreshold);
            bw.Write((byte)IdleFileUnits);
        }

        public override string ToString()
        {
            return Mask;
        }
    }
}
