/*
 * Sortable CPU summary columns held in a byte: Name is 0, PercentFree is 1 and PercentUsed is 2.
 */
namespace ServerManager.Lib.Templates.ServerMonitors.Cpu {
	public enum CpuSummarySortableColumns : byte {
		Name, PercentFree, PercentUsed
	}
}
