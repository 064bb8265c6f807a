using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManager.Tests.Library
{
    /// <summary>
    /// The file system of this machine, for running the monitor services of 006 on folders a test
    /// makes.
    /// </summary>
    internal sealed class LocalFileSystemService : IFileSystemService
    {
        public void Connect() { }
        public void Disconnect() { }
        public void Dispose() { }

        public Task<StreamReader> OpenAsync(string fileName, bool unicode) => Task.FromResult(new StreamReader(fileName));
        public Tuple<long, DateTime> GetFileInfo(string fileName) { var fi = new FileInfo(fileName); return Tuple.Create(fi.Length, fi.LastWriteTime); }
        public FileSystemItemModel GetFile(string fileName) => new FileSystemItemModel(new FileInfo(fileName));
        public IEnumerable<FileSystemItemModel> GetList(string path) => new DirectoryInfo(path).GetFileSystemInfos().Select(i => new FileSystemItemModel(i));
        public IEnumerable<FileSystemItemModel> GetFileList(string path) => new DirectoryInfo(path).GetFiles().Select(i => new FileSystemItemModel(i));
        public IEnumerable<FileSystemItemModel> GetDirectoryList(string path) => new DirectoryInfo(path).GetDirectories().Select(i => new FileSystemItemModel(i));
        public IEnumerable<FileSystemItemModel> GetDirectoryList(string path, bool enableReparsePoints) => GetDirectoryList(path);
        public List<string> GetFiles(string directory, string fileMask) => Directory.GetFiles(directory, fileMask).ToList();
        public List<string> GetMatchingFiles(string mask, bool usePreviousDay) => File.Exists(mask) ? new List<string> { mask } : new List<string>();
        public List<string> GetMatchingDirectories(string mask, bool monitorSubDirectories, bool usePreviousDay)
        {
            if (!Directory.Exists(mask))
            {
                return new List<string>();
            }
            return monitorSubDirectories ? Directory.GetDirectories(mask).ToList() : new List<string> { mask };
        }
        public bool FileExists(string path) => File.Exists(path);
        public Task<bool> IsDirectoryAsync(string path) => Task.FromResult(Directory.Exists(path));
        public bool DirectoryExists(string directory) => Directory.Exists(directory);
        public Task<FileSystemItemModel> CreateDirectory(string path, string name) => Task.FromResult(new FileSystemItemModel(Directory.CreateDirectory(Path.Combine(path, name))));
        public FileSystemItemModel[] Read(string path, string filter, bool showFiles) => GetList(path).ToArray();
        public Task DeleteAsync(string fileName) { File.Delete(fileName); return Task.CompletedTask; }
        public Task<bool> UploadAsync(string fileName, string destinationUploadPath) => throw new NotSupportedException();
        public Task<bool> DownloadAsync(string fileName, string downloadSourceFilePath) => throw new NotSupportedException();
        public Task<byte[]> DownloadFile(string fullName) => Task.FromResult(File.ReadAllBytes(fullName));
        public Task DownloadFile(string fullName, FileStream fs) { var bytes = File.ReadAllBytes(fullName); return fs.WriteAsync(bytes, 0, bytes.Length); }
        public Task<byte[]> ComputeFileHash(string fullName) { using (var sha = SHA256.Create()) return Task.FromResult(sha.ComputeHash(File.ReadAllBytes(fullName))); }
    }
}
