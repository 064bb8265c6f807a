/*
 * Windows service options with the same four names and values 0 to 3 as the process options.
 */
namespace ServerManager.Lib.Templates.ServerMonitors.WindowsService {
	public enum WindowsServiceOptions : byte {
		START_AND_FIRE,
		FIRE_STOPPED,
		STOP_AND_FIRE,
		FIRE_RUNNING
	}
}
