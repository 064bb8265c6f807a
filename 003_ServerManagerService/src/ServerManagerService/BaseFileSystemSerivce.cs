using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared.IO;

namespace ServerManagerService
{
    /// <summary>
    /// What the remote file systems (SFTP, FTP) of a host share: the host and the cancellation,
    /// and the file copies to and from a local file, done through the client's stream transfers.
    /// </summary>
    public abstract class BaseFileSystemSerivce
    {
        protected HostModel hostModel;
        protected CancellationTokenSource cts;

        protected BaseFileSystemSerivce(HostModel hostModel, CancellationTokenSource cts)
        {
            this.hostModel = hostModel;
            this.cts = cts;
        }

        public abstract bool FileExists(string fileName);
        public abstract bool DirectoryExists(string fileName);
        public abstract List<string> GetFiles(string directory, string mask);
        public abstract Task<bool> UploadAsync(FileStream stream, string targetFileName);
        public abstract Task<bool> DownloadAsync(FileStream stream, string sourceFileName);

        /// <summary>Copies the local file to the path on the host.</summary>
        public async Task<bool> UploadAsync(string fileName, string destinationUploadPath)
        {
            using (var fs = XFile.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return await UploadAsync(fs, destinationUploadPath);
            }
        }

        /// <summary>Copies the file on the host to the local file.</summary>
        public async Task<bool> DownloadAsync(string fileName, string downloadSourceFilePath)
        {
            using (var fs = XFile.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                return await DownloadAsync(fs, downloadSourceFilePath);
            }
        }
    }
}
