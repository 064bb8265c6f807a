/*
 * Carries a CPU monitor result into actions. It adds load, threshold and CPU detail metadata for a
 * single-item non-Docker result, builds report tables, and fills CPU tags in message templates.
 * The constructor takes the template's CPU settings and the collection result. The monitor sets
 * AverageCpuLoadOverTriggerPeriod after construction, before the metadata is read.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class CpuMonitorActionData : MonitorActionData
    {
        /// <summary>
        /// Null when the result is not a collection; every member below checks for that.
        /// </summary>
        public BaseCollectionResultModel CollectionRM;

        private readonly CpuMonitorModel model;
        public CpuMonitorActionData(ExecutableState state, MonitorModel container, SResultModel result) : base(state, container, result)
        {
            // Throws InvalidCastException if the template's type model is not a CpuMonitorModel.
            this.model = (CpuMonitorModel) container.Template.TypeModel;
            CollectionRM = result.ResultModel as BaseCollectionResultModel;
        }

        /// <summary>
        /// A whole percentage; stays 0 unless the monitor sets it.
        /// </summary>
        public int AverageCpuLoadOverTriggerPeriod { get; set; }

        /// <summary>
        /// Docker hosts and collections with any count other than one get only the base metadata. A
        /// single item adds its load, and the trigger-period average when the error-rate model is
        /// enabled. It adds the threshold only for Warning or Critical, and CPU detail with
        /// ShowDetail on.
        /// </summary>
        protected override Dictionary<string, object> SimpleMetaData
        {
            get
            {
                if (Model.Host.IsDocker)
                {
                    return base.SimpleMetaData;
                }
                if (this.CollectionRM != null && this.CollectionRM.ResultItems.Length == 1)
                {
                    // A hard cast, so a single item of another result type throws here.
                    var item = (CpuMonitorResultModel)this.CollectionRM.ResultItems[0].ResultModel;
                    var metaData = base.SimpleMetaData;
                    // Dictionary.Add throws if the base metadata already holds this key.
                    metaData.Add(Resources.CPU_MONITOR_LOAD, item.ValueString);
                    if (Model.Template.ErrorRateModel.Enabled)
                    {
                        metaData.Add(Resources.MONITOR_AVERAGE_OVER_TRIGGER_PERIOD, this.AverageCpuLoadOverTriggerPeriod.ToString() + "%");
                    }
                    switch (item.State)
                    {
                        case ResultState.Warning:
                            metaData.Add(Resources.THRESHOLD, this.model.WarningThresholdModel.Threshold);
                            break;
                        case ResultState.Critical:
                            metaData.Add(Resources.THRESHOLD, this.model.CritcalThresholdModel.Threshold);
                            break;
                    }
                    if (this.model.ShowDetail)
                    {
                        this.AddMetaData(metaData, Resources.DESCRIPTION, item.Name);
                        this.AddMetaData(metaData, Resources.ARCHITECTURE, item.Architecture);
                        this.AddMetaData(metaData, Resources.MAXIMUM_CLOCK_SPEED, item.MaxClockSpeedString);
                        this.AddMetaData(metaData, Resources.NUMBER_OF_CORES, item.NumberOfCoresString);
                    }
                    return metaData;
                }
                return base.SimpleMetaData;
            }
        }

        /// <summary>
        /// Null or empty values are left out, so missing CPU detail adds no blank entries.
        /// </summary>
        private void AddMetaData(Dictionary<string, object> metaData, string key, string value)
        {
            if (!String.IsNullOrEmpty(value))
            {
                metaData.Add(key, value);
            }
        }

        /// <summary>
        /// A lazy iterator. Docker hosts get one detail table with a row per container result.
        /// Other hosts get tables only with ShowProcessDetail on: a load table per CPU item, then a
        /// top-processes table when that item has processes.
        /// </summary>
        public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
        {
            // Without a collection result there are no tables; the iterator ends before
            // CollectionRM is read.
            if (CollectionRM == null)
            {
                yield break;
            }
            if (Model.Host.IsDocker)
            {
                // LOAD and GAUGE both take the same integer load, one shown as a number and one as
                // a gauge.
                var emptyDetail = new DataTableEx(Resources.DETAIL);
                emptyDetail.AddColumn("LEVEL_IMAGE", null, DataTableDataTypes.Image, true);
                emptyDetail.AddColumn("LEVEL", DataTableDataTypes.String, true);
                emptyDetail.AddColumn("INSTANCE", DataTableDataTypes.String, true);
                emptyDetail.AddColumn("LOAD", DataTableDataTypes.Number, true);
                emptyDetail.AddColumn("GAUGE", DataTableDataTypes.Gauge, true);
                emptyDetail.AddColumn("MESSAGE", DataTableDataTypes.String, true);

                foreach (var item in CollectionRM.ResultItems)
                {
                    var rm = item.ResultModel as CpuMonitorResultModel;
                    if (rm != null)
                    {
                        var emptyRow = new DataRowEx(
                            emptyDetail,
                            new Object[]
                            {
                                rm.State.ToLevel(),
                                rm.State.ToLevel().ToLocalizedString(),
                                rm.Key,
                                (Int32)rm.Value,
                                (Int32)rm.Value,
                                rm.TriggerMessage
                            }
                        );
                        // Host and template ids travel with each row as extended properties, not
                        // as visible columns.
                        emptyRow.SetExtendedProperty("HostId", Model.Host.Id);
                        emptyRow.SetExtendedProperty("TemplateId", Model.Template.Id);
                        emptyDetail.AddRow(emptyRow);
                    }
                }
                yield return emptyDetail;
            }
            else
            {
                // With process detail off, no tables are given.
                if (!this.model.ShowProcessDetail)
                {
                    yield break;
                }
                foreach (var item in CollectionRM.ResultItems)
                {
                    var rm = item.ResultModel;
                    if (rm is CpuMonitorResultModel irm)
                    {
                        var table = new DataTableEx(Resources.DETAIL);
                        table.AddColumn("TYPE", DataTableDataTypes.String, true);
                        table.AddColumn("LOAD", DataTableDataTypes.Number, true);
                        table.AddColumn("GAUGE", DataTableDataTypes.Gauge, true);
                        var row = new DataRowEx(
                            table,
                            new Object[]
                            {
                                Resources.CPU,
                                (Int32)irm.Value,
                                (Int32)irm.Value
                            }
                        );
                        row.SetExtendedProperty("HostId", Model.Host.Id);
                        row.SetExtendedProperty("TemplateId", Model.Template.Id);
                        table.AddRow(row);
                        yield return table;

                        // Processes were already capped and sorted by the monitor, so rows appear
                        // in descending CPU order.
                        if (irm.Processes != null && irm.Processes.Count > 0)
                        {
                            // Display top 10 CPU processes at the time of the execution
                            table = new DataTableEx(Resources.TOP_PROCESSES);
                            table.AddColumn(Resources.PROCESS_ID, DataTableDataTypes.UInteger);
                            table.AddColumn(Resources.NAME, DataTableDataTypes.String);
                            table.AddColumn(Resources.CPU_PERCENT_LABEL, DataTableDataTypes.Number);
                            foreach (var processInfo in irm.Processes)
                            {
                                table.AddRow(new Object[]
                                {
                                processInfo.ProcessId,
                                processInfo.Name,
                                processInfo.Value
                                });
                            }
                            yield return table;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Base tags are replaced first. Each tag is then replaced at every occurrence by the first
        /// CPU item that finds it, so later items find nothing left to fill. USED, AVERAGE and
        /// MAXIMUM all give the current load string. Only DESCRIPTION is HTML-encoded when isHtml
        /// is true.
        /// </summary>
        public override string ReplaceTags(String buf, bool iterateItems, bool isHtml)
        {
            buf = base.ReplaceTags(buf, iterateItems, isHtml);

            if (CollectionRM == null)
            {
                return buf;
            }
            foreach (var item in CollectionRM.ResultItems)
            {
                var rm = item.ResultModel as CpuMonitorResultModel;
                if (rm != null)
                {
                    if (buf.Contains("{KEY}"))
                    {
                        buf = buf.Replace("{KEY}", rm.Key);
                    }
                    if (buf.Contains("{DESCRIPTION}"))
                    {
                        buf = buf.Replace("{DESCRIPTION}", isHtml ? rm.Name.ToHtml() : rm.Name);
                    }
                    if (buf.Contains("{ARCHITECTURE}"))
                    {
                        buf = buf.Replace("{ARCHITECTURE}", rm.Architecture);
                    }
                    if (buf.Contains("{CLOCK_SPEED}"))
                    {
                        buf = buf.Replace("{CLOCK_SPEED}", rm.MaxClockSpeedString);
                    }
                    if (buf.Contains("{CORES}"))
                    {
                        buf = buf.Replace("{CORES}", rm.NumberOfCoresString);
                    }
                    if (buf.Contains("{LOAD}"))
                    {
                        buf = buf.Replace("{LOAD}", rm.ValueString);
                    }
                    if (buf.Contains("{USED}"))
                    {
                        buf = buf.Replace("{USED}", rm.ValueString);
                    }
                    if (buf.Contains("{FREE}"))
                    {
                        buf = buf.Replace("{FREE}", rm.FreeString);
                    }
                    if (buf.Contains("{AVERAGE}"))
                    {
                        buf = buf.Replace("{AVERAGE}", rm.ValueString);
                    }
                    if (buf.Contains("{MAXIMUM}"))
                    {
                        buf = buf.Replace("{MAXIMUM}", rm.ValueString);
                    }
                }
            }
            return buf;
        }
    }
}
