/*
 * Exposes an FTP or FTPS server through the file system service interfaces by wrapping a FluentFTP
 * client that is built and connected as soon as the service is constructed. Each remote call
 * passes the token of the shared cancellation source, so one cancel stops any operation in
 * progress. Deleting a directory works bottom-up: subdirectories are emptied and removed first,
 * then files, then the directory itself. PathUtil turns a path or a mask into concrete file or
 * directory paths, with matching SFTP and FTP overloads that follow the same steps.
 */
using FluentFTP;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Every member works through the single client field, so all operations share one control
    /// connection and run against whatever client Connect last created.
    /// </summary>
    public class FtpClientSerivce : BaseFileSystemSerivce, IFileSystemService, IDisposable
    {
        /// <summary>
        /// Assigned in the constructor and again by Connect; Dispose and Disconnect use
        /// null-conditional calls, so they do nothing while it is null.
        /// </summary>
        private FtpClient client;

        /// <summary>
        /// Connecting happens here, so a bad host, port, login or certificate surfaces as an
        /// exception from the constructor rather than from a later call.
        /// </summary>
        public FtpClientSerivce(HostModel hostModel, CancellationTokenSource cts) : base(hostModel, cts)
        {
            client = CreateClient(hostModel);
        }

        /// <summary>
        /// Disconnect is called before Dispose so the session is closed before the client's
        /// resources are released.
        /// </summary>
        public void Dispose()
        {
            client?.Disconnect();
            client?.Dispose();
        }

        /// <summary>
        /// The new client is built without a log callback, so no creation status message is written
        /// on reconnect.
        /// </summary>
        public void Connect()
        {
            client = CreateClient(hostModel);
        }

        public void Disconnect()
        {
            client?.Disconnect();
            client?.Dispose();
        }

        private FtpClient CreateClient(HostModel hostModel, Action<Level, string> log = null)
        {
            log?.Invoke(Level.Info, string.Format(Resources.STATUS_CREATING_FTP_CLIENT, hostModel));
            FtpClient result = new FtpClient(new Uri(string.Format("ftp://{0}:{1}", hostModel.Name, hostModel.FtpClientModel.Port)));
            FtpClientModel model = hostModel.FtpClientModel;

            if (!String.IsNullOrEmpty(model.User))
            {
                result.Credentials = new NetworkCredential(model.User, model.Pswd);
            }

            if (model.UseSsl)
            {
                result.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                // The stored mode is a number cast straight to FluentFTP's enum, so stored values
                // must match that enum's members.
                result.EncryptionMode = (FtpEncryptionMode)model.EncryptionMode;
                result.DataConnectionEncryption = model.IsDataConnectionEncryption;
                result.PlainTextEncryption = model.IsPlainTextEncryption;

                // A fresh BaseTcpClient is created on each validation, using the model's chain
                // setting and the log callback. Its verdict alone decides whether the server
                // certificate is accepted.
                result.ValidateCertificate += (control, e) =>
                {
                    var bTC = new BaseTcpClient(model.ValidateChain, log);
                    e.Accept = bTC.ValidateServerCertificate(this, e.Certificate, e.Chain, e.PolicyErrors);
                };
            }

            result.Connect();
            return result;
        }

        /// <summary>
        /// The unicode flag is not used. The file is opened in binary mode from offset 0, and the
        /// caller owns the returned reader and must dispose it.
        /// </summary>
        public async Task<StreamReader> OpenAsync(string fileName, bool unicode)
        {
            return new StreamReader(await client.OpenReadAsync(fileName, FtpDataType.Binary, 0, true, cts.Token));
        }

        /// <summary>
        /// A missing object comes back as null and is turned into FileNotFoundException, so callers
        /// get a size and modification time only for paths that exist.
        /// </summary>
        public Tuple<long, DateTime> GetFileInfo(string fileName)
        {
            FtpListItem item = client.GetObjectInfo(fileName, true);

            if (item == null)
            {
                throw new FileNotFoundException();
            }

            return new Tuple<long, DateTime>(item.Size, item.Modified);
        }

        /// <summary>
        /// Unlike GetFileInfo, the result is not checked for null. The modification time fills both
        /// of the last two fields, and the size is cast to ulong.
        /// </summary>
        public FileSystemItemModel GetFile(string fileName)
        {
            FtpListItem item = client.GetObjectInfo(fileName, true);
            return new FileSystemItemModel(item.Name, (ulong)item.Size, item.Created, item.Modified, item.Modified);
        }

        public List<String> GetMatchingFiles(string mask, bool usePreviousDay)
        {
            return PathUtil.GetMatchingFiles(client, mask, usePreviousDay);
        }

        public List<String> GetMatchingDirectories(string mask, bool monitorSubDirectories, bool usePreviousDay)
        {
            return PathUtil.GetMatchingDirectories(client, mask, monitorSubDirectories, usePreviousDay);
        }

        /// <summary>
        /// Strips a leading Share.HOSTNAME prefix, turns backslashes into slashes and prefixes the
        /// host. For example, "logs\app" on host "srv1" becomes "//srv1/logs/app".
        /// </summary>
        public static string GetUncPathFromGenericPath(HostModel hostModel, string directory)
        {
            if (directory.StartsWith(Share.HOSTNAME))
            {
                directory = directory.Remove(0, Share.HOSTNAME.Length);
            }

            return string.Format("//{0}/{1}", hostModel.Name, directory.Replace('\\', '/'));
        }

        public override bool FileExists(string fileName)
        {
            return client.FileExists(fileName);
        }

        public override bool DirectoryExists(string fileName)
        {
            return client.DirectoryExists(fileName);
        }

        /// <summary>
        /// Only entry names are returned, not full paths, so callers must join them with the
        /// directory themselves.
        /// </summary>
        public override List<String> GetFiles(string directory, string mask)
        {
            List<String> result = new List<string>();

            FtpListItem[] items = client.GetFiles(directory, mask);

            foreach (var item in items)
            {
                result.Add(item.Name);
            }

            return result;
        }

        /// <summary>
        /// After escaping, a path that starts with the host name placeholder is mapped through the
        /// host model before listing. Entries are keyed by name, so for a name listed twice the
        /// first entry wins. Entries that are neither files nor directories are skipped, and files
        /// are added only when showFiles is true.
        /// </summary>
        public FileSystemItemModel[] Read(string path, string filter, bool showFiles)
        {
            path = CBPath.EscapePath(path);

            if (path.StartsWith(XPlatformShared.Share.HOSTNAME))
            {
                path = hostModel.GetUncPathFromGenericPath(path);
            }

            Dictionary<string, FileSystemItemModel> items = new Dictionary<string, FileSystemItemModel>();

            FtpListItem[] ftpItemsList = client.GetListing(path);

            foreach (FtpListItem item in ftpItemsList)
            {
                switch (item.Type)
                {
                    case FtpFileSystemObjectType.File:
                        if (showFiles && !items.ContainsKey(item.Name))
                        {
                            items.Add(item.Name, new FileSystemItemModel(item.Name, (ulong)item.Size, item.Created, item.Modified, item.Modified));
                        }
                        break;

                    case FtpFileSystemObjectType.Directory:
                        if (!items.ContainsKey(item.Name))
                        {
                            items.Add(item.Name, new FileSystemItemModel(item.Name, FileSystemItemTypes.Directory));
                        }
                        break;
                }
            }

            // Sorting by the Type value groups files and directories, and names are then ordered
            // within each group.
            return items.Values.OrderBy(x => x.Type).ThenBy(x => x.Name).ToArray();
        }

        /// <summary>
        /// An existing target is overwritten. Any status other than Success, such as Skipped or
        /// Failed, yields false.
        /// </summary>
        public override async Task<bool> UploadAsync(FileStream stream, string targetFileName)
        {
            if (await client.UploadAsync(stream, targetFileName, FtpRemoteExists.Overwrite, false, null, cts.Token) == FtpStatus.Success)
            {
                return true;
            }

            return false;
        }

        public override async Task<bool> DownloadAsync(FileStream stream, string sourceFileName)
        {
            return await client.DownloadAsync(stream, sourceFileName, 0, null, cts.Token);
        }

        /// <summary>
        /// A plain file is deleted directly. Otherwise the directory is emptied bottom-up and then
        /// removed, so it has no children left when its own delete is sent.
        /// </summary>
        public async Task DeleteAsync(string path)
        {
            if (await IsFileAsync(path))
            {
                await client.DeleteFileAsync(path, cts.Token);
                return;
            }

            // GetDirectoryList is lazy, so the listing is requested only when this loop starts and
            // completes synchronously.
            foreach (var fsItemModel in GetDirectoryList(path))
            {
                await DeleteRecursively(path, fsItemModel);
            }

            foreach (var fsItemModel in GetFileList(path))
            {
                await client.DeleteFileAsync(path + "/" + fsItemModel.Name, cts.Token);
            }

            await client.DeleteDirectoryAsync(path, cts.Token);
        }

        /// <summary>
        /// Builds the child path with '/'; for example, path "/a" and item "b" give "/a/b". The
        /// same steps then repeat one level down: subdirectories, then files, then the directory
        /// itself.
        /// </summary>
        private async Task DeleteRecursively(string path, FileSystemItemModel fsItemModel)
        {
            string childPath = path + '/' + fsItemModel.Name;

            foreach (var childItem in GetDirectoryList(childPath))
            {
                await DeleteRecursively(childPath, childItem);
            }

            foreach (var fsItemModels in GetFileList(childPath))
            {
                await client.DeleteFileAsync(childPath + "/" + fsItemModels.Name, cts.Token);
            }

            await client.DeleteDirectoryAsync(childPath, cts.Token);
        }

        /// <summary>
        /// The lookup is not checked for null, so a path that does not exist raises
        /// NullReferenceException instead of returning false.
        /// </summary>
        public async Task<bool> IsFileAsync(string path)
        {
            if ((await client.GetObjectInfoAsync(path, false, cts.Token)).Type == FtpFileSystemObjectType.File)
            {
                return true;
            }

            return false;
        }

        public async Task<bool> IsDirectoryAsync(string path)
        {
            if ((await client.GetObjectInfoAsync(path, false, cts.Token)).Type == FtpFileSystemObjectType.Directory)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The listing is fetched only when enumeration begins, and it is fetched again on each
        /// enumeration. Unlike Read, duplicate names are not removed and there is no sorting;
        /// non-file, non-directory entries are still skipped.
        /// </summary>
        public IEnumerable<FileSystemItemModel> GetList(string path)
        {
            var ftpItemsList = client.GetListing(path);
            foreach (FtpListItem item in ftpItemsList)
            {
                switch (item.Type)
                {
                    case FtpFileSystemObjectType.File:
                        yield return new FileSystemItemModel(item.Name, (ulong)item.Size, item.Created, item.Modified, item.Modified);
                        break;

                    case FtpFileSystemObjectType.Directory:
                        yield return new FileSystemItemModel(item.Name, FileSystemItemTypes.Directory);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns only the file entries of a listing, in server order.
        /// </summary>
        public IEnumerable<FileSystemItemModel> GetFileList(string path)
        {
            var ftpItemsList = client.GetListing(path);
            foreach (FtpListItem item in ftpItemsList)
            {
                switch (item.Type)
                {
                    case FtpFileSystemObjectType.File:
                        yield return new FileSystemItemModel(item.Name, (ulong)item.Size, item.Created, item.Modified, item.Modified);
                        break;
                }
            }
        }

        /// <summary>
        /// The reparse-point flag has no meaning for FTP and is ignored.
        /// </summary>
        public IEnumerable<FileSystemItemModel> GetDirectoryList(string path, bool enableReparsePoints)
        {
            return GetDirectoryList(path);
        }

        public IEnumerable<FileSystemItemModel> GetDirectoryList(string path)
        {
            var ftpItemsList = client.GetListing(path);
            foreach (FtpListItem item in ftpItemsList)
            {
                switch (item.Type)
                {
                    case FtpFileSystemObjectType.Directory:
                        yield return new FileSystemItemModel(item.Name, FileSystemItemTypes.Directory);
                        break;
                }
            }
        }

        /// <summary>
        /// Buffers the whole remote file in memory and returns its bytes.
        /// </summary>
        public async Task<byte[]> DownloadFile(String fullName)
        {
            return await DownloadFtpFile(fullName);
        }

        /// <summary>
        /// Hashes the full downloaded content with SHA-256, producing 32 bytes.
        /// </summary>
        public async Task<byte[]> ComputeFileHash(string fullName)
        {
            return await ComputeFtpFileHash(fullName);
        }

        private async Task<byte[]> ComputeFtpFileHash(String path)
        {
            SHA256 Sha256 = SHA256.Create();
            using (MemoryStream ms = new MemoryStream())
            {
                await client.DownloadAsync(ms, path, 0, null, cts.Token);
                // The download leaves the stream at its end, so without this rewind the hash would
                // cover no bytes.
                ms.Seek(0, SeekOrigin.Begin);
                return Sha256.ComputeHash(ms);
            }
        }

        private async Task<byte[]> DownloadFtpFile(String path)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                await client.DownloadAsync(ms, path, 0, null, cts.Token);
                ms.Seek(0, SeekOrigin.Begin);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Writes into the caller's stream at its current position; the caller keeps ownership and
        /// must close it.
        /// </summary>
        public async Task DownloadFile(string fullName, FileStream fs)
        {
            await client.DownloadAsync(fs, fullName, 0, null, cts.Token);
        }

        /// <summary>
        /// The new path is joined with '/'. A false result from the library becomes an exception
        /// that names the full path, and the returned model carries only the new directory's name.
        /// </summary>
        public async Task<FileSystemItemModel> CreateDirectory(string path, string newDirectoryName)
        {
            string fullName = path + "/" + newDirectoryName;

            if (!(await client.CreateDirectoryAsync(fullName, cts.Token)))
            {
                throw new Exception(Resources.ERROR_UNABLE_TO_CREATE_DIRECTORY.AppendKvp(Resources.PATH, fullName));
            }

            return new FileSystemItemModel(newDirectoryName, FileSystemItemTypes.Directory);
        }
    }

    /// <summary>
    /// Each overload first escapes the mask, applying the previous-day option, then converts
    /// backslashes to '/' before talking to the server.
    /// </summary>
    public static class PathUtil
    {
        public static List<String> GetMatchingFiles(SftpClient sftpClient, String mask, bool usePreviousDay)
        {
            List<String> ret = new List<string>();

            string s = CBPath.EscapePath(mask, usePreviousDay);

            // change path separator to fit server
            s = s.Replace('\\', '/');

            if (CBPath.IsMask(s))
            {
                int position = s.LastIndexOf('/');

                if (position == -1)
                {
                    // A mask with no '/' has no folder to search, so it is rejected.
                    throw new Exception(Resources.MASK_INVALID);
                }

                // The post-increment takes the folder before the slash, then moves position past
                // the slash so the pattern starts on the next character. For "/x*", position 0
                // gives an empty folder and the pattern "x*".
                String folder = s.Substring(0, position++);
                String searchPattern = s.Substring(position, s.Length - position);

                foreach (var file in sftpClient.GetFiles(folder, searchPattern))
                {
                    ret.Add(folder + '/' + file.Name);
                }
            }
            else
            {
                ret.Add(s);
            }

            return ret;
        }

        /// <summary>
        /// The FTP counterpart of the SFTP overload above, with the same splitting and joining of
        /// paths.
        /// </summary>
        public static List<String> GetMatchingFiles(FtpClient ftpClient, String mask, bool usePreviousDay)
        {
            List<String> ret = new List<string>();

            string s = CBPath.EscapePath(mask, usePreviousDay);

            // change path separator to fit server
            s = s.Replace('\\', '/');

            if (CBPath.IsMask(s))
            {
                int position = s.LastIndexOf('/');

                if (position == -1)
                {
                    throw new Exception(Resources.MASK_INVALID);
                }

                String folder = s.Substring(0, position++);
                String searchPattern = s.Substring(position, s.Length - position);

                foreach (var file in ftpClient.GetFiles(folder, searchPattern))
                {
                    ret.Add(folder + '/' + file.Name);
                }
            }
            else
            {
                ret.Add(s);
            }

            return ret;
        }

        /// <summary>
        /// For a mask, only the folder part is used and the pattern after the last '/' is ignored.
        /// The result is the folder itself, or its immediate subdirectories when
        /// monitorSubDirectories is set. If the path is not a directory, the list comes back empty;
        /// if any lookup fails, the method returns null.
        /// </summary>
        public static List<String> GetMatchingDirectories(SftpClient sftpClient, String mask, bool monitorSubDirectories, bool usePreviousDay)
        {
            List<String> paths = new List<String>();

            string s = CBPath.EscapePath(mask, usePreviousDay);

            // change path separator to fit server
            s = s.Replace('\\', '/');

            if (CBPath.IsMask(s))
            {
                int position = s.LastIndexOf('/');

                if (position == -1)
                {
                    throw new Exception(Resources.MASK_INVALID);
                }

                String folder = s.Substring(0, position++);

                try
                {
                    var item = sftpClient.Get(folder);

                    if (item.IsDirectory)
                    {
                        if (monitorSubDirectories)
                        {
                            foreach (var subItem in sftpClient.ListDirectory(folder))
                            {
                                // The self and parent entries are not subdirectories.
                                if (subItem.IsDirectory && subItem.Name != "." && subItem.Name != "..")
                                {
                                    paths.Add(folder + '/' + subItem.Name);
                                }
                            }
                        }
                        else
                        {
                            // The folder itself is added, for example "/a/b".
                            paths.Add(folder);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any SFTP failure, such as a missing folder, makes the result null, so
                    // callers must tell null apart from an empty list.
                    return null;
                }
            }
            else
            {
                try
                {
                    // Here the whole escaped path is treated as the directory to check.
                    if (sftpClient.Get(s).IsDirectory)
                    {
                        if (monitorSubDirectories)
                        {
                            foreach (var subItem in sftpClient.ListDirectory(s))
                            {
                                // The self and parent entries are not subdirectories.
                                if (subItem.IsDirectory && subItem.Name != "." && subItem.Name != "..")
                                {
                                    paths.Add(s + '/' + subItem.Name);
                                }
                            }
                        }
                        else
                        {
                            paths.Add(s);
                        }
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }

            return paths;
        }

        /// <summary>
        /// Same shape as the SFTP overload, but a null lookup result is turned into
        /// FileNotFoundException. That exception is caught below and converted into a null return.
        /// </summary>
        public static List<String> GetMatchingDirectories(FtpClient ftpClient, String mask, bool monitorSubDirectories, bool usePreviousDay)
        {
            List<String> paths = new List<String>();

            string s = CBPath.EscapePath(mask, usePreviousDay);

            // change path separator to fit server
            s = s.Replace('\\', '/');

            if (CBPath.IsMask(s))
            {
                int position = s.LastIndexOf('/');

                if (position == -1)
                {
                    throw new Exception(Resources.MASK_INVALID);
                }

                String folder = s.Substring(0, position++);

                try
                {
                    var item = ftpClient.GetObjectInfo(folder);

                    if (item == null)
                    {
                        throw new FileNotFoundException();
                    }

                    if (item.Type == FtpFileSystemObjectType.Directory)
                    {
                        if (monitorSubDirectories)
                        {
                            // No entries are excluded by name here, unlike the SFTP overload; only
                            // the entry type is checked.
                            foreach (var subItem in ftpClient.GetListing(folder))
                            {
                                if (subItem.Type == FtpFileSystemObjectType.Directory)
                                {
                                    paths.Add(folder + '/' + subItem.Name);
                                }
                            }
                        }
                        else
                        {
                            // The folder itself is added; for folder "/a/b" the entry is "/a/b".
                            paths.Add(folder);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure, including the FileNotFoundException thrown above, yields null
                    // rather than an empty list.
                    return null;
                }
            }
            else
            {
                try
                {
                    // Without a mask, the escaped path itself must be a directory; otherwise the
                    // returned list stays empty.
                    var item = ftpClient.GetObjectInfo(s);

                    if (item == null)
                    {
                        throw new FileNotFoundException();
                    }

                    if (item.Type == FtpFileSystemObjectType.Directory)
                    {
                        if (monitorSubDirectories)
                        {
                            foreach (var subItem in ftpClient.GetListing(s))
                            {
                                if (subItem.Type == FtpFileSystemObjectType.Directory)
                                {
                                    paths.Add(s + '/' + subItem.Name);
                                }
                            }
                        }
                        else
                        {
                            paths.Add(s);
                        }
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }

            return paths;
        }
    }
}
