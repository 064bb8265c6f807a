/*
 * Contract for a log monitor filter with an id, its monitor, a filter model and a proximity filter
 * model. It holds a list of filter action models that can be checked, added and removed, plus
 * child keys. HandleEntry takes one entry and returns a bool, and the execute methods run
 * asynchronously to give a LogMonitorStatus.
 */
using System.Collections.Generic;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService {
	public interface ILogMonitorFilterImpl<E> where E : BaseEntry {

		ulong Id { get; }
		BaseMonitor Monitor { get; }		
		FilterModel FilterModel { get; }
		FilterModel ProximityFilterModel { get; }
		List<FilterActionModel> FilterActionModels { get; }
		string ItemModelName { get; }

		bool ContainsFilterActionModel(FilterActionModel faModel);
		void AddFilterActionModel(FilterActionModel faModel);
		void RemoveFilterActionModel(FilterActionModel faModel);
		void AddChild(string key);
		void RemoveChild(string key);
		bool HandleEntry(E e);
		System.Threading.Tasks.Task<LogMonitorStatus> ExecuteAsync(ExecutableState state, BaseMonitor monitor);
		System.Threading.Tasks.Task<LogMonitorStatus> ExecuteLessThanRulesAsync(System.DateTime dt, ISenderLogger logger);
		ColumnsModel GetColumnsModel();
	}
}
