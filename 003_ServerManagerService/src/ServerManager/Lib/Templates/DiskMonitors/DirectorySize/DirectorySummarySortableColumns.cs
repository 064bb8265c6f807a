/*
 * Lists the columns a directory size summary can be sorted by, held in a byte and numbered from 0.
 */
namespace ServerManager.Lib.Templates.DiskMonitors.DirectorySize {
	public enum DirectorySummarySortableColumns : byte {
		Path, Size, FileCount, SubDirectoryCount
	}
}
