/*
 * Contract for a timer target that exposes host and template models. It runs asynchronously from a
 * timer callback with a time and a logger, and it can be refreshed from a monitor or told that a
 * schedule exclusion was triggered.
 */
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService {
	public interface ITimerCallback {

		HostModel HostModel { get; }
		TemplateModel TemplateModel { get; }
		System.Threading.Tasks.Task OnTimerCallbackAsync(System.DateTime dt, ISenderLogger logger);
		void Refresh(BaseMonitor monitor);
		void OnScheduleExclusionTriggered(System.DateTime dt, BaseMonitor monitor);
	}
}
