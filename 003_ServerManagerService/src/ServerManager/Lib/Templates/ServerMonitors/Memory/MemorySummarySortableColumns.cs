/*
 * Sortable memory summary columns, with the same three names and values 0 to 2 as the CPU columns.
 */
namespace ServerManager.Lib.Templates.ServerMonitors.Memory {
	public enum MemorySummarySortableColumns : byte {
		Name, PercentFree, PercentUsed
	}
}
