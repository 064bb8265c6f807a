/*
 * Models a summary report's output: column options per template type, one result per host and
 * template monitor, and the groups whose tables hold the final rows. A SummaryReportResultModel
 * becomes a table row through ToRow, which fills fixed keys from the monitor status and any other
 * key from MetaData; rows sit in SummaryReportGroupModel tables, and SummaryReportContentModel
 * holds the groups and answers whether anything was listed and which hosts appear. Each class
 * reads its fields back in the order it writes them, after the base fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The columns (and their sort) a summary report shows for the templates of one type.
    /// </summary>
    [Serializable]
    public class SummaryReportGroupOptionsModel : BaseModel
    {
        public TemplateTypes TemplateType { get; set; }
        public ColumnsModel ColumnsModel { get; set; } = new ColumnsModel();

        public SummaryReportGroupOptionsModel() { }
        public SummaryReportGroupOptionsModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // The template type is stored as an unsigned 16-bit value; SummaryReportGroupModel
            // stores it with the same width.
            TemplateType = (TemplateTypes)br.ReadUInt16();
            ColumnsModel = new ColumnsModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((ushort)TemplateType);
            ColumnsModel.SerializeOut(bw);
        }
    }

    public partial class SummaryReportModel
    {
        /// <summary>The column options per template type.</summary>
        public ListModel<SummaryReportGroupOptionsModel> TemplateOptionsModels { get; set; } = new ListModel<SummaryReportGroupOptionsModel>();

        /// <summary>The column options for templates of the type, or null when there are none.</summary>
        public SummaryReportGroupOptionsModel GetTemplateOptionsModel(TemplateTypes type)
            => TemplateOptionsModels.Items.FirstOrDefault(i => i.TemplateType == type);
    }

    /// <summary>
    /// One monitor (host and template) of a summary report: its status, and the values the
    /// template adds (MetaData, by column key).
    /// </summary>
    [Serializable]
    public class SummaryReportResultModel : BaseModel
    {
        public HostModel Host { get; set; }
        public TemplateModel Template { get; set; }
        public MonitorStatusModel MonitorStatus { get; set; } = new MonitorStatusModel();
        public Dictionary<string, object> MetaData { get; set; } = new Dictionary<string, object>();

        public SummaryReportResultModel() { }
        public SummaryReportResultModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Only host and template are kept; MonitorStatus and MetaData start empty.
        /// </summary>
        public SummaryReportResultModel(SummaryReportModel reportModel, HostModel host, TemplateModel template)
        {
            Host = host;
            Template = template;
        }

        /// <summary>A copy that shares the host and template but has its own status and values.</summary>
        public SummaryReportResultModel(SummaryReportResultModel model)
        {
            Host = model.Host;
            Template = model.Template;
            // MonitorStatus is assigned by reference, while MetaData gets a new dictionary with
            // the same entries, so keys added to the copy don't reach the source.
            MonitorStatus = model.MonitorStatus;
            MetaData = new Dictionary<string, object>(model.MetaData);
        }

        public uint HostId => Host?.Id ?? 0;
        public uint TemplateId => Template?.Id ?? 0;
        public TemplateSubTypes TemplateSubType => Template?.SubType ?? TemplateSubTypes.None;
        /// <summary>
        /// Derived from the host and template ids only, each of them 0 when missing.
        /// </summary>
        public ulong HashCode => MonitorModel.GetHashCode(HostId, TemplateId);
        /// <summary>
        /// A new MonitorModel is built on each read.
        /// </summary>
        public MonitorModel MonitorModel => new MonitorModel(Host, Template);

        /// <summary>The monitor's last result (its state and message).</summary>
        public BaseResultModel ResultModel => MonitorStatus?.SResultModel?.ResultModel
            ?? new ResultModel(MonitorStatus?.State ?? ResultState.None, MonitorStatus?.Message);

        /// <summary>The values of the table's columns for this monitor, in the table's column order.</summary>
        public object[] ToRow(DataTableEx dt)
        {
            // Read once before the column loop so every column uses the same result.
            var srm = MonitorStatus?.SResultModel;
            return dt.Columns.Select(c =>
            {
                switch (c.Key)
                {
                    // The state value itself, for the image column; STATUS gives its name as text.
                    case "LEVEL_IMAGE": return (object)MonitorStatus?.State;
                    case "RUNNING": return MonitorStatus?.IsRunning;
                    case "STATUS": return MonitorStatus?.State.ToString();
                    case "HOST": return Host?.ToString();
                    case "TEMPLATE": return Template?.Name;
                    case "TIME": return MonitorStatus?.LastTimeExecuted;
                    // A duration only when the result has an end time and a set start time; e.g. a
                    // start of 10:00:00 and an end of 10:00:05 give a TimeSpan of 5 seconds. With
                    // no result, srm?.EndTime is null and the cell is null.
                    case "DURATION": return srm?.EndTime == null || srm.StartTime == default(DateTime) ? (object)null : srm.EndTime.Value - srm.StartTime;
                    case "NEXT_TIME": return MonitorStatus?.NextTimeToExecute;
                    case "MESSAGE": return MonitorStatus?.Message;
                    case "TRIGGER_MESSAGE": return MonitorStatus?.LastTriggeredResultModel?.Message;
                    // Any other key is looked up in MetaData, where a template's own values are
                    // kept by column key; a key not found, or a null key, gives null.
                    default: return c.Key != null && MetaData.TryGetValue(c.Key, out var value) ? value : null;
                }
            }).ToArray();
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Host = (HostModel)br.ReadNullableSerializable();
            Template = (TemplateModel)br.ReadNullableSerializable();
            MonitorStatus = new MonitorStatusModel(br);
            MetaData = new Dictionary<string, object>();
            // A leading boolean tells whether dictionary entries follow, pairing with
            // WriteNullableMetaData; when it is false MetaData stays empty.
            if (br.ReadBoolean()) MetaData.SerializeIn(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableSerializable(Host);
            bw.WriteNullableSerializable(Template);
            MonitorStatus.SerializeOut(bw);
            bw.WriteNullableMetaData(MetaData);
        }
    }

    /// <summary>One group (host, template or template type) of a summary report, with its table.</summary>
    [Serializable]
    public class SummaryReportGroupModel : BaseModel
    {
        public uint Id { get; set; }
        public TemplateTypes TemplateType { get; set; }
        public string Name { get; set; }
        public DataTableEx DataTable { get; set; }

        public SummaryReportGroupModel() { }
        public SummaryReportGroupModel(BinaryReader br) : base(br) { }
        /// <summary>
        /// Groups made by id leave TemplateType at its default, and groups made by template type
        /// leave Id at 0.
        /// </summary>
        public SummaryReportGroupModel(uint id, string name) { Id = id; Name = name; }
        public SummaryReportGroupModel(TemplateTypes templateType, string name) { TemplateType = templateType; Name = name; }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Id = br.ReadUInt32();
            TemplateType = (TemplateTypes)br.ReadUInt16();
            Name = br.ReadString();
            // A boolean marks whether a table follows; a group written without a table reads back
            // with DataTable null.
            DataTable = br.ReadBoolean() ? new DataTableEx(br) : null;
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Id);
            bw.Write((ushort)TemplateType);
            bw.WriteString(Name);
            bw.Write(DataTable != null);
            DataTable?.SerializeOut(bw);
        }
    }

    /// <summary>The output of a summary report: its groups, each with a table.</summary>
    [Serializable]
    public class SummaryReportContentModel : BaseModel
    {
        public SummaryReportGroupByTypes GroupBy { get; set; }
        public List<SummaryReportGroupModel> GroupModels { get; set; } = new List<SummaryReportGroupModel>();

        public SummaryReportContentModel() { }
        public SummaryReportContentModel(BinaryReader br) : base(br) { }
        public SummaryReportContentModel(SummaryReportGroupByTypes groupBy) { GroupBy = groupBy; }

        /// <summary>
        /// True when every group lacks a table or has no rows, and also when there are no groups at
        /// all.
        /// </summary>
        public bool IsEmpty() => GroupModels.All(g => g.DataTable == null || g.DataTable.Rows.Count == 0);

        /// <summary>The hosts the report lists: the group names when grouped by host, else the HOST column's values.</summary>
        public List<string> GetHosts()
        {
            // When grouped by host each group's name is a host, so the names are returned once
            // each, in group order.
            if (GroupBy == SummaryReportGroupByTypes.Host)
                return GroupModels.Select(g => g.Name).Distinct().ToList();
            var hosts = new List<string>();
            foreach (var table in GroupModels.Select(g => g.DataTable).Where(t => t != null))
            {
                // Tables without a HOST column add nothing.
                var column = table.Columns.FindIndex(c => c.Key == "HOST");
                if (column < 0) continue;
                foreach (var row in table.Rows)
                {
                    var host = row[column]?.ToString();
                    // Keeps first-seen order and skips null or empty cells; the comparison is
                    // case-sensitive, so "SRV1" and "srv1" are both listed.
                    if (!string.IsNullOrEmpty(host) && !hosts.Contains(host)) hosts.Add(host);
                }
            }
            return hosts;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            GroupBy = (SummaryReportGroupByTypes)br.ReadByte();
            // Groups are stored as an Int32 count followed by each group; GroupBy comes before
            // them, as SerializeOut writes it.
            var count = br.ReadInt32();
            GroupModels = new List<SummaryReportGroupModel>();
            for (var i = 0; i < count; i++) GroupModels.Add(new SummaryReportGroupModel(br));
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)GroupBy);
            bw.Write(GroupModels.Count);
            foreach (var group in GroupModels) group.SerializeOut(bw);
        }
    }
}
