/*
 * Monitor thread states: PENDING is 0, and the three shutdown reasons are 1 to 3.
 */
namespace ServerManagerService {
	public enum MonitorThreadStates {
		PENDING,
		SHUTDOWN_PER_SCHEDULE,
		SHUTDOWN_PER_EXCLUSION,
		SHUTDOWN_PER_HOST_EXCLUSION
	}
}
