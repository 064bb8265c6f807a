/*
 * Fits Graph audit log entries into the generic log-monitor classes.
 * GraphAuditLogItemModelFilterImpls creates a GraphAuditLogMonitorFilterImpl for each filter, and
 * each filter creates a GraphAuditLogMonitorActionImpl for each action. Each action wraps the
 * entries it is given in GraphAuditLogActionData, which renders them as a single table. The action
 * writes its history records under the owning item's log name.
 */
using System;
using System.Collections.Generic;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService;

public class GraphAuditLogMonitorFilterImpl : BaseLogMonitorFilterImpl<GraphAuditLogMonitorBaseItemModel, GraphAuditLogEntry, GraphAuditLogMonitorActionImpl> {

	public GraphAuditLogMonitorFilterImpl(BaseMonitor monitor, GraphAuditLogMonitorBaseItemModel itemModel, FilterModel filterModel, FilterModel proximityFilteModel) : base(monitor, itemModel, filterModel, proximityFilteModel) {
	}

	/// <summary>
	/// Passing this lets the action reach the item model and column settings of the filter that
	/// owns it.
	/// </summary>
	protected override GraphAuditLogMonitorActionImpl CreateActionImpl(FilterActionModel faModel) {
		return new GraphAuditLogMonitorActionImpl(this.Monitor, this, faModel);
	}
}

public class GraphAuditLogItemModelFilterImpls : BaseLogItemModelFilterImpls<GraphAuditLogMonitorBaseItemModel, GraphAuditLogEntry> {

	public GraphAuditLogItemModelFilterImpls(BaseMonitor monitor, GraphAuditLogMonitorBaseItemModel itemModel) : base(monitor, itemModel) {
	}

	protected override ILogMonitorFilterImpl<GraphAuditLogEntry> CreateFilterImpl(BaseMonitor monitor, GraphAuditLogMonitorBaseItemModel itemModel, FilterModel filterModel, FilterModel proximityFilterModel) {
		return new GraphAuditLogMonitorFilterImpl(monitor, itemModel, filterModel, proximityFilterModel);
	}
}

public class GraphAuditLogActionData : BaseLogActionData<GraphAuditLogEntry> {

	public GraphAuditLogActionData(ExecutableState state, GraphAuditLogMonitorFilterImpl filterImpl, FilterActionModel filterActionModel, List<GraphAuditLogEntry> entries) : base(state, filterImpl, filterActionModel, filterImpl.Monitor.Model, entries) {
	}

	public override IEnumerable<DataTableEx>? GetDataTables(bool isHtml = false) {
		// With no entries the method returns null rather than an empty table.
		if(this.Entries.Length == 0) {
			return null;
		}
		// With no columns configured a default layout is built; otherwise PopulateTableFromRows
		// maps the entries onto the configured columns.
		ColumnsModel? columnsModel = this.filterImpl.GetColumnsModel();
		DataTableEx dataTable = new DataTableEx($"{this.Model.Host} | {this.filterImpl.ItemModelName}");
		if(columnsModel == null || columnsModel.Columns.Items.Count == 0) {
			dataTable.AddColumn("STATUS", Resources.STATUS);
			dataTable.AddColumn("TIME", Resources.TIME, DataTableDataTypes.DateTime);
			// The dynamic column headers come only from the first entry's key/value pairs and sit
			// between TIME and CORRELATION_ID.
			foreach(KeyValuePair<string, string> kp in this.Entries[0].ListOfKeyValuePairs) {
				dataTable.AddColumn(kp.Key);
			}
			dataTable.AddColumn("CORRELATION_ID", Resources.CORRELATION_ID);
			dataTable.AddColumn("MESSAGE", Resources.MESSAGE);
	        foreach(GraphAuditLogEntry auditLogEntry in this.Entries) {
		        dataTable.AddRow(auditLogEntry.ToRow());
	        }
		}
		else {
			dataTable.PopulateTableFromRows(columnsModel, LogTypes.GraphAuditLogConsolidation, this.Entries);
		}
		DataTableEx[] dataTables = new DataTableEx[] { dataTable };
		return dataTables;
	}
}

public class GraphAuditLogMonitorActionImpl : BaseActionImpl<GraphAuditLogEntry> {

	private readonly GraphAuditLogMonitorFilterImpl parent;

	public GraphAuditLogMonitorActionImpl(BaseMonitor monitor, GraphAuditLogMonitorFilterImpl parent, FilterActionModel faaCfg) : base(monitor, faaCfg) {
		this.parent = parent;
	}

	protected override string LogName => this.parent.ItemModel.Name;
	
	/// <summary>
	/// When key/value pairs are given, they are added to the message as one line after a space.
	/// </summary>
	public override void LogToHistory(Level level, string message, Dictionary<string, object?>? kvps) {
		if(kvps != null && kvps.Count > 0) {
			message += " " + kvps.ToLine();
		}
	    // The log level is mapped to a monitor state, and EndTime is set to StartTime, so each
	    // history record is an event with zero duration.
	    BaseResultModel resultModel = ResultFactory.Create(ResultTypes.GraphAuditLogTypeItem, this.parent.ItemModel.Name);
		resultModel.Message = message;
		resultModel.State = MonitorStatesHelper.MapToState(level);
		resultModel.EndTime = resultModel.StartTime;
		this.monitor.LogToHistory(new SResultModel(resultModel), false);
	}

	public override MonitorActionData CreateActionData(ExecutableState state, List<GraphAuditLogEntry> entries) {
		return new GraphAuditLogActionData(state, this.parent, this.faModel, entries);
	}

	/// <summary>
	/// Builds the entry for the not-found case from the given time span alone.
	/// </summary>
	protected override GraphAuditLogEntry CreateEntryNotFound(TimeSpan timeSpan) {
		return new GraphAuditLogEntry(timeSpan);
	}
}
