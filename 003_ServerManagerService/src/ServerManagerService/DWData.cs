/*
 * Bundles a typed item model with a FileSystemWatcher and a file name as one public record.
 */
using ServerManagerLibrary;
using System.IO;

namespace ServerManagerService
{
    public class DWData<T> where T : TextLogMonitorBaseItemModel
    {
        public T ItemModel;
        public FileSystemWatcher Watcher;
        public string FileName;

        public DWData()
        {
        }
    }
}
