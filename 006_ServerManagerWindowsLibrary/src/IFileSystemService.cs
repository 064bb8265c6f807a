/*
 * Declares a disposable contract for working with a file system through one connection. It covers
 * opening a file as a StreamReader, reading file details and listings, and matching files and
 * directories by mask. It also covers existence checks, creating directories, deleting, uploading
 * and downloading, and computing a file hash.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ServerManagerWindowsLibrary
{
    public interface IFileSystemService : IDisposable
    {
        void Connect();
        void Disconnect();
        Task<StreamReader> OpenAsync(string fileName, bool unicode);
        /// <summary>
        /// Returns a long and a DateTime paired in one Tuple, so callers read them through Item1
        /// and Item2.
        /// </summary>
        Tuple<long, DateTime> GetFileInfo(string fileName);
        FileSystemItemModel GetFile(string fileName);
        IEnumerable<FileSystemItemModel> GetList(string path);
        IEnumerable<FileSystemItemModel> GetFileList(string path);
        IEnumerable<FileSystemItemModel> GetDirectoryList(string path);
        /// <summary>
        /// Overload that takes an explicit flag for reparse points.
        /// </summary>
        IEnumerable<FileSystemItemModel> GetDirectoryList(string path, bool enableReparsePoints);
        List<string> GetFiles(string directory, string fileMask);
        List<string> GetMatchingFiles(string mask, bool usePreviousDay);
        List<string> GetMatchingDirectories(string mask, bool monitorSubDirectories, bool usePreviousDay);
        bool FileExists(string path);
        Task<bool> IsDirectoryAsync(string path);
        bool DirectoryExists(string directory);
        Task<FileSystemItemModel> CreateDirectory(string path, string name);
        FileSystemItemModel[] Read(string path, string filter, bool showFiles);
        Task DeleteAsync(string fileName);
        Task<bool> UploadAsync(string fileName, string destinationUploadPath);
        Task<bool> DownloadAsync(string fileName, string downloadSourceFilePath);
        /// <summary>
        /// First overload returns the whole file content as a byte array in memory. The next one
        /// writes into a FileStream that the caller passes in.
        /// </summary>
        Task<byte[]> DownloadFile(string fullName);
        Task DownloadFile(string fullName, FileStream fs);
        Task<byte[]> ComputeFileHash(string fullName);
    }
}
