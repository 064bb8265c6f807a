/*
 * Execution states on an int base, numbered from Started at 0 to Idle at 7.
 */
namespace ServerManagerService {
	public enum ExecutableState : int {

		Started,
		Completed,
		Errored,
		Triggered,
		CriticalTriggered,
		Recovered,
		Test,
		Idle
	}
}
