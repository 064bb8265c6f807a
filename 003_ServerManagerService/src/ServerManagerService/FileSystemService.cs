/*
 * Gives the rest of the service one file-system interface for a host, whatever protocol reaches
 * it. The constructor picks one inner implementation from the host model, and every interface
 * member then forwards to it unchanged, so connection state and disposal belong to that inner
 * object. Search is the only member with its own logic: it merges the inner object's directory and
 * file matching into one flat array of items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// The file system of a host, whatever reaches it: FTP when the host's FTP client is enabled,
    /// SFTP for a Unix host, and otherwise the Windows file system (local paths, or the host's
    /// administrative shares). Made per use and disposed after it.
    /// </summary>
    public class FileSystemService : IFileSystemService, IDisposable
    {
        /// <summary>
        /// Chosen once in the constructor and never replaced; every forwarded call and Dispose go
        /// to this one object.
        /// </summary>
        private readonly IFileSystemService service;

        public HostModel HostModel { get; }

        public FileSystemService(HostModel hostModel, CancellationTokenSource cts)
        {
            HostModel = hostModel;
            // The FTP check comes first, so a Unix host with an enabled FTP client model uses FTP
            // rather than SFTP; a null FtpClientModel counts as disabled, and a host that is
            // neither gets the Windows implementation.
            if (hostModel.FtpClientModel != null && hostModel.FtpClientModel.Enabled)
                service = new FtpClientSerivce(hostModel, cts);
            else if (hostModel.IsUnix)
                service = new SftpClientSerivce(hostModel, cts);
            else
                service = new WindowsFileSystemService(hostModel, cts);
        }

        /// <summary>
        /// Disposing this wrapper disposes the inner service, so the instance is not meant for use
        /// after Dispose.
        /// </summary>
        public void Dispose() => service.Dispose();
        public void Connect() => service.Connect();
        public void Disconnect() => service.Disconnect();
        public Task<StreamReader> OpenAsync(string fileName, bool unicode) => service.OpenAsync(fileName, unicode);
        public Tuple<long, DateTime> GetFileInfo(string fileName) => service.GetFileInfo(fileName);
        public FileSystemItemModel GetFile(string fileName) => service.GetFile(fileName);
        public IEnumerable<FileSystemItemModel> GetList(string path) => service.GetList(path);
        public IEnumerable<FileSystemItemModel> GetFileList(string path) => service.GetFileList(path);
        public IEnumerable<FileSystemItemModel> GetDirectoryList(string path) => service.GetDirectoryList(path);
        public IEnumerable<FileSystemItemModel> GetDirectoryList(string path, bool enableReparsePoints) => service.GetDirectoryList(path, enableReparsePoints);
        public List<string> GetFiles(string directory, string fileMask) => service.GetFiles(directory, fileMask);
        public List<string> GetMatchingFiles(string mask, bool usePreviousDay) => service.GetMatchingFiles(mask, usePreviousDay);
        public List<string> GetMatchingDirectories(string mask, bool monitorSubDirectories, bool usePreviousDay) => service.GetMatchingDirectories(mask, monitorSubDirectories, usePreviousDay);
        public bool FileExists(string path) => service.FileExists(path);
        public Task<bool> IsDirectoryAsync(string path) => service.IsDirectoryAsync(path);
        public bool DirectoryExists(string directory) => service.DirectoryExists(directory);
        public Task<FileSystemItemModel> CreateDirectory(string path, string name) => service.CreateDirectory(path, name);
        public FileSystemItemModel[] Read(string path, string filter, bool showFiles) => service.Read(path, filter, showFiles);
        public Task DeleteAsync(string fileName) => service.DeleteAsync(fileName);
        public Task<bool> UploadAsync(string fileName, string destinationUploadPath) => service.UploadAsync(fileName, destinationUploadPath);
        public Task<bool> DownloadAsync(string fileName, string downloadSourceFilePath) => service.DownloadAsync(fileName, downloadSourceFilePath);
        public Task<byte[]> DownloadFile(string fullName) => service.DownloadFile(fullName);
        public Task DownloadFile(string fullName, FileStream fs) => service.DownloadFile(fullName, fs);
        public Task<byte[]> ComputeFileHash(string fullName) => service.ComputeFileHash(fullName);

        /// <summary>
        /// The folders matching the mask, with their files when showFiles is set; a mask that names
        /// files gives those files.
        /// </summary>
        public FileSystemItemModel[] Search(string mask, bool usePreviousDay, bool showFiles)
        {
            // Directories come first, each as its own item followed, when showFiles is set, by its
            // files; subdirectory matching is passed as false, so only directories the mask itself
            // matches are listed.
            var items = new List<FileSystemItemModel>();
            foreach (var directory in service.GetMatchingDirectories(mask, false, usePreviousDay))
            {
                items.Add(service.GetFile(directory));
                if (showFiles)
                    items.AddRange(service.GetFileList(directory));
            }
            // Files matched directly by the mask are added only when showFiles is set, and only
            // when a directory's file list has not already added them; if the mask matches folder
            // D and also D\a.log, D\a.log appears once.
            if (showFiles)
            {
                foreach (var file in service.GetMatchingFiles(mask, usePreviousDay))
                {
                    // The duplicate check compares FullName with the matched path as an exact,
                    // case-sensitive string, and scans the whole list for each file.
                    if (!items.Any(i => i.FullName == file))
                        items.Add(service.GetFile(file));
                }
            }
            return items.ToArray();
        }
    }
}
