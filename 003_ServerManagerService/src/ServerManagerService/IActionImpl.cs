/*
 * Contract for an action over log entries of a type derived from BaseEntry. It carries a
 * FilterActionModel, takes plain and proximity entries, can cache a proximity entry, and runs
 * asynchronously to give a LogMonitorStatus.
 */
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService {
	public interface IActionImpl<E> where E : BaseEntry {

		FilterActionModel FilterActionModel { get; set; }
		void AddEntry(E e);
		void AddProximityEntry(E e);
		System.Threading.Tasks.Task<LogMonitorStatus> ExecuteAsync(ExecutableState state, BaseMonitor monitor);
		System.Threading.Tasks.Task<LogMonitorStatus> ExecuteLessThanRulesAsync(System.DateTime dt, ISenderLogger logger);
		void CacheProximityEntry(E e);
	}
}
