/*
 * Four process options held in a byte, running from START_AND_FIRE at 0 to FIRE_RUNNING at 3.
 */
namespace ServerManager.Lib.Templates.ServerMonitors.Process {
	public enum ProcessOptions : byte {
		START_AND_FIRE,
		FIRE_STOPPED,
		STOP_AND_FIRE,
		FIRE_RUNNING
	}
}
