/*
 * Lists the sortable columns of a disk space summary; the members count from 0 and fit in a byte.
 */
namespace ServerManager.Lib.Templates.DiskMonitors.DiskSpace {
	public enum DiskSummarySortableColumns : byte {
		Path,
		Free,
		PercentFree,
		Used,
		PercentUsed,
		Capacity
	}
}
