/*
 * Keeps the Graph audit log monitor's state for one host and template: one filter set per log item
 * of the template, found by the item's name. The constructor sets up a fresh result with one
 * result slot per item. Refresh reloads the host and template by id and brings the filter list in
 * line with the template's items. Each timer tick is handed to a new GraphAuditLogMonitor. Every
 * read and change of the filter list happens under a lock on that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService;

/// <summary>
/// The state of a Graph audit log monitor: keeps one set of filters per log of the host's
/// template, matched by log name, and hands each timer tick to a fresh monitor.
/// </summary>
public class GraphAuditLogMonitorStateDat : BaseCollectionMonitorStateDat, ITimerCallback {
	protected override byte Version => 1;

	private readonly List<GraphAuditLogItemModelFilterImpls> filterImplss = new();

	public GraphAuditLogMonitorStateDat(HostModel hostModel, TemplateModel templateModel) : base(hostModel, templateModel) {
		// Only a result still of Unknown type is set up, so a state that already has a type keeps
		// its result slots.
		if(this.SResultModel.Type == ResultTypes.Unknown) {
	        this.SResultModel.Type = ResultTypes.GraphAuditLogMonitor;
	        if(this.SResultModel.ResultModel is BaseCollectionResultModel baseCollectionResultModel) {
		        // The cast throws unless the template's type model is a log monitor model that wraps
		        // an audit log monitor model.
		        GraphAuditLogMonitorModel logMonitorModel = (GraphAuditLogMonitorModel)((LogMonitorModel)templateModel.TypeModel).TypeModel;
		        foreach(GraphAuditLogMonitorItemModel line in logMonitorModel.ItemModels) {
			        baseCollectionResultModel.Set(new SResultModel(new GraphAuditLogMonitorItemResultModel(line.Name)));
		        }
	        }
		}
	}

	/// <summary>
	/// Returns a copy, so callers can loop over it while Refresh changes the list.
	/// </summary>
	public GraphAuditLogItemModelFilterImpls[] FilterImpls {
		get {
			lock(this.filterImplss) {
				return this.filterImplss.ToArray();
			}
		}
	}

	/// <summary>
	/// With the list cleared, the next Refresh builds a new filter set for every item.
	/// </summary>
	public override void ResetState() {
		base.ResetState();
		lock(this.filterImplss) {
			this.filterImplss.Clear();
		}
	}

	public Task OnTimerCallbackAsync(DateTime dt, ISenderLogger logger) {
		// Each tick gets a new monitor built from the host and template models held at that
		// moment.
		var monitor = new GraphAuditLogMonitor(this.HostModel, this.TemplateModel, dt, logger);
		return monitor.OnTimerCallbackAsync(dt);
	}

	/// <summary>
	/// The first filter set whose item name matches, or null when there is none.
	/// </summary>
	public GraphAuditLogItemModelFilterImpls? GetItemModelFilterImpls(GraphAuditLogMonitorItemModel itemModel) {
		lock(this.filterImplss) {
			GraphAuditLogItemModelFilterImpls? result = null;
			foreach(GraphAuditLogItemModelFilterImpls impl in this.filterImplss) {
				if(impl.ItemModel.Name == itemModel.Name) {
					result = impl;
					break;
				}
			}
			return result;
		}
	}

	public void Refresh(BaseMonitor monitor) {
		lock(this.filterImplss) {
	        // A host or template that no longer exists clears every filter set. A disabled host, a
	        // disabled template, or a template of another type returns and leaves the list as it
	        // was.
	        HostModel? hostModel = HostsObject.Instance.dat.GetItem(this.HostModel.Id);
	        if(hostModel == null) {
		        this.filterImplss.Clear();
		        return;
	        }
	        this.HostModel = hostModel;

	        if(!this.HostModel.Enabled) {
		        return;
	        }

	        TemplateModel? templateModel = TemplatesObject.Instance.dat.GetItem(this.TemplateModel.Id);
	        if(templateModel == null) {
				this.filterImplss.Clear();
				return;
			}
	        this.TemplateModel = templateModel;

			if(!this.TemplateModel.ExecutionEnabledModel.Enabled) {
				return;
			}

	        LogMonitorModel? logMonitorModel = this.TemplateModel.TypeModel as LogMonitorModel;
	        if(logMonitorModel == null) {
				return;
			}

	        GraphAuditLogMonitorModel? auditLogMonitorModel = logMonitorModel.TypeModel as GraphAuditLogMonitorModel;
	        if(auditLogMonitorModel == null) {
		        return;
	        }

	        // Filter sets with no enabled item of the same name are gathered first and removed
	        // afterwards, because removing from a List inside its foreach throws
	        // InvalidOperationException.
	        List<GraphAuditLogItemModelFilterImpls>? remove = null;
	        foreach(GraphAuditLogItemModelFilterImpls impl in this.filterImplss) {
		        if(!auditLogMonitorModel.ItemModels.Any(i => i.Enabled && i.Name == impl.ItemModel.Name)) {
			        remove ??= new List<GraphAuditLogItemModelFilterImpls>();
			        remove.Add(impl);
		        }
	        }

	        if(remove != null) {
		        foreach(GraphAuditLogItemModelFilterImpls impl in remove) {
			        this.filterImplss.Remove(impl);
		        }
	        }

	        // Example: filter sets A and B, template items B and C (both enabled): A is removed, B
	        // is refreshed in place, and C gets a new filter set.
	        foreach(GraphAuditLogMonitorItemModel itemModel in auditLogMonitorModel.ItemModels) {
		        bool found = false;
		        foreach(GraphAuditLogItemModelFilterImpls impl in this.filterImplss) {
			        if(impl.ItemModel.Name == itemModel.Name) {
				        impl.Refresh(monitor, itemModel);
				        found = true;
				        break;
			        }
		        }
		        if(!found) {
			        this.filterImplss.Add(new GraphAuditLogItemModelFilterImpls(monitor, itemModel));
		        }
	        }
		}
	}
}
