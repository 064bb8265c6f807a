/*
 * Reads and writes files of a Windows host from this machine with the System.IO classes. Every
 * public method first passes its path through ToPath, which hands it with the host model to
 * CBPath.EscapePathEx, and works on the path that comes back. The cancellation source given to the
 * constructor is used only by the stream copies (downloads, uploads). Connect, Disconnect and
 * Dispose do nothing, so the methods need no call order and hold no state between calls.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// The file system of a Windows host, reached from this machine: local paths of this machine as
    /// they are, those of another host through its administrative shares (see
    /// HostModel.GetUncPathFromGenericPath). Date masks in paths are filled in first.
    /// </summary>
    public class WindowsFileSystemService : IFileSystemService
    {
        private readonly HostModel hostModel;
        /// <summary>
        /// Shared with the caller: cancelling it stops a copy in progress, while every other method
        /// runs to its end regardless.
        /// </summary>
        private readonly CancellationTokenSource cts;

        public WindowsFileSystemService(HostModel hostModel, CancellationTokenSource cts)
        {
            this.hostModel = hostModel;
            this.cts = cts;
        }

        private string ToPath(string path, bool usePreviousDay = false)
        {
            return CBPath.EscapePathEx(hostModel, path, usePreviousDay);
        }

        public void Connect() { }

        public void Disconnect() { }

        public void Dispose() { }

        public Task<StreamReader> OpenAsync(string fileName, bool unicode)
        {
            // ReadWrite and Delete sharing let a file still being written, rotated or deleted by
            // another process be opened. The caller owns the reader, and disposing it closes the
            // file. unicode picks UTF-16 little endian, otherwise UTF-8; a byte order mark at the
            // start of the file can still change the encoding the reader uses.
            var fs = new FileStream(ToPath(fileName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Task.FromResult(new StreamReader(fs, unicode ? System.Text.Encoding.Unicode : System.Text.Encoding.UTF8));
        }

        public Tuple<long, DateTime> GetFileInfo(string fileName)
        {
            var fi = new FileInfo(ToPath(fileName));
            // Reading Length of a missing file throws FileNotFoundException.
            return Tuple.Create(fi.Length, fi.LastWriteTime);
        }

        /// <summary>
        /// Throws FileNotFoundException when the file is not there.
        /// </summary>
        public FileSystemItemModel GetFile(string fileName)
        {
            var fi = new FileInfo(ToPath(fileName));
            if (!fi.Exists)
            {
                throw new FileNotFoundException(Resources.ERROR_FILE_NOT_FOUND, fi.FullName);
            }
            return new FileSystemItemModel(fi);
        }

        public IEnumerable<FileSystemItemModel> GetList(string path)
        {
            // The items are built lazily, only as the caller enumerates them.
            return new DirectoryInfo(ToPath(path)).EnumerateFileSystemInfos().Select(i => new FileSystemItemModel(i));
        }

        public IEnumerable<FileSystemItemModel> GetFileList(string path)
        {
            return new DirectoryInfo(ToPath(path)).EnumerateFiles().Select(i => new FileSystemItemModel(i));
        }

        public IEnumerable<FileSystemItemModel> GetDirectoryList(string path)
        {
            return GetDirectoryList(path, false);
        }

        /// <summary>
        /// Without enableReparsePoints, junctions and symbolic links to folders are left out, so a
        /// walk does not loop or leave the tree.
        /// </summary>
        public IEnumerable<FileSystemItemModel> GetDirectoryList(string path, bool enableReparsePoints)
        {
            return new DirectoryInfo(ToPath(path)).EnumerateDirectories()
                .Where(i => enableReparsePoints || (i.Attributes & FileAttributes.ReparsePoint) == 0)
                .Select(i => new FileSystemItemModel(i));
        }

        public List<string> GetFiles(string directory, string fileMask)
        {
            return Directory.GetFiles(ToPath(directory), fileMask).ToList();
        }

        /// <summary>
        /// The file the mask names, or the files its last part ("*.log") matches in its folder;
        /// none when the folder is missing.
        /// </summary>
        public List<string> GetMatchingFiles(string mask, bool usePreviousDay)
        {
            var path = ToPath(mask, usePreviousDay);
            // For example, the mask C:\logs\app_*.log names no file, so it splits into the folder
            // C:\logs and the pattern app_*.log. The matches are sorted by full path, so the order
            // does not depend on the directory listing.
            if (File.Exists(path))
            {
                return new List<string> { path };
            }
            var directory = Path.GetDirectoryName(path);
            var pattern = Path.GetFileName(path);
            // A plain name such as app.log that does not exist also gives an empty list rather
            // than an error.
            if (!CBPath.IsMask(pattern) || string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return new List<string>();
            }
            return Directory.GetFiles(directory, pattern).OrderBy(i => i).ToList();
        }

        /// <summary>
        /// The folder the mask names (or the folders its last part matches); with
        /// monitorSubDirectories, the immediate subfolders of each instead.
        /// </summary>
        public List<string> GetMatchingDirectories(string mask, bool monitorSubDirectories, bool usePreviousDay)
        {
            var path = ToPath(mask, usePreviousDay);
            var directories = new List<string>();
            // An existing folder is taken as it stands, even when its name holds mask characters.
            if (Directory.Exists(path))
            {
                directories.Add(path);
            }
            else
            {
                var parent = Path.GetDirectoryName(path);
                var pattern = Path.GetFileName(path);
                if (CBPath.IsMask(pattern) && !string.IsNullOrEmpty(parent) && Directory.Exists(parent))
                {
                    directories.AddRange(Directory.GetDirectories(parent, pattern).OrderBy(i => i));
                }
            }
            if (monitorSubDirectories)
            {
                // The matched folders themselves are not returned: D:\data with subfolders a and b
                // gives D:\data\a and D:\data\b. A matched folder without subfolders contributes
                // nothing.
                return directories.SelectMany(i => Directory.GetDirectories(i).OrderBy(j => j)).ToList();
            }
            return directories;
        }

        public bool FileExists(string path)
        {
            return File.Exists(ToPath(path));
        }

        public Task<bool> IsDirectoryAsync(string path)
        {
            return Task.FromResult(Directory.Exists(ToPath(path)));
        }

        public bool DirectoryExists(string directory)
        {
            return Directory.Exists(ToPath(directory));
        }

        public Task<FileSystemItemModel> CreateDirectory(string path, string name)
        {
            // Only path goes through ToPath; name is appended afterwards as it is. An existing
            // folder is returned without an error.
            return Task.FromResult(new FileSystemItemModel(Directory.CreateDirectory(Path.Combine(ToPath(path), name))));
        }

        /// <summary>
        /// The folders of the path, and its files matching the filter when showFiles is set.
        /// </summary>
        public FileSystemItemModel[] Read(string path, string filter, bool showFiles)
        {
            var di = new DirectoryInfo(ToPath(path));
            var items = di.EnumerateDirectories().Select(i => new FileSystemItemModel(i));
            if (showFiles)
            {
                // Folders come first and are never filtered; an empty filter lists every file.
                items = items.Concat(di.EnumerateFiles(string.IsNullOrEmpty(filter) ? "*" : filter).Select(i => new FileSystemItemModel(i)));
            }
            return items.ToArray();
        }

        public Task DeleteAsync(string fileName)
        {
            // Deleting a file that does not exist is not an error, but a missing folder throws.
            File.Delete(ToPath(fileName));
            return Task.CompletedTask;
        }

        public async Task<bool> UploadAsync(string fileName, string destinationUploadPath)
        {
            // The local file name is used as it is, and only the host-side path is mapped;
            // DownloadAsync does the reverse.
            await CopyAsync(fileName, ToPath(destinationUploadPath));
            return true;
        }

        public async Task<bool> DownloadAsync(string fileName, string downloadSourceFilePath)
        {
            await CopyAsync(ToPath(downloadSourceFilePath), fileName);
            return true;
        }

        public async Task<byte[]> DownloadFile(string fullName)
        {
            using (var ms = new MemoryStream())
            {
                using (var fs = new FileStream(ToPath(fullName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The whole file is held in memory before the bytes are returned.
                    await fs.CopyToAsync(ms, 81920, cts.Token);
                }
                return ms.ToArray();
            }
        }

        public async Task DownloadFile(string fullName, FileStream fs)
        {
            using (var source = new FileStream(ToPath(fullName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The caller owns fs: it is written from its current position and is neither
                // rewound nor closed here.
                await source.CopyToAsync(fs, 81920, cts.Token);
            }
        }

        /// <summary>
        /// The SHA-256 hash of the file's contents.
        /// </summary>
        public Task<byte[]> ComputeFileHash(string fullName)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(ToPath(fullName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The hash is computed synchronously, so the task is already complete when it is
                // returned.
                return Task.FromResult(sha.ComputeHash(fs));
            }
        }

        private async Task CopyAsync(string source, string destination)
        {
            using (var from = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var to = new FileStream(destination, FileMode.Create, FileAccess.Write))
            {
                // FileMode.Create truncates an existing destination first. A cancelled token ends
                // the copy with an OperationCanceledException, and the bytes already written stay
                // in the destination.
                await from.CopyToAsync(to, 81920, cts.Token);
            }
        }
    }
}
