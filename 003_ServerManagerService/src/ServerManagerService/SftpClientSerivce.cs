/*
 * Wraps an SSH.NET SftpClient so that listing, existence checks, upload, download, SHA-256
 * hashing, directory creation and recursive deletion work against the host described by a
 * HostModel. The constructor connects at once through CreateClient, and every other member works
 * through that one client field. Disconnect clears the field, so Connect must run again before any
 * further call. Listing methods turn SSH.NET entries into FileSystemItemModel values. DeleteAsync
 * walks the tree through GetDirectoryList and GetFileList and removes children before their
 * parent. The async members do their work synchronously and await only an already completed task.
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
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerService
{
    public class SftpClientSerivce : BaseFileSystemSerivce, IFileSystemService, IDisposable
    {
        /// <summary>
        /// The single connected session used by all operations; Connect replaces it and Disconnect
        /// sets it to null.
        /// </summary>
        private Renci.SshNet.SftpClient client;

        /// <summary>
        /// The connection is opened inside the constructor, so an unreachable host or rejected
        /// credentials make construction itself throw.
        /// </summary>
        public SftpClientSerivce(HostModel hostModel, CancellationTokenSource cts) : base(hostModel, cts)
        {
            client = CreateClient(hostModel);
        }

        public void Dispose()
        {
            client?.Disconnect();
            client?.Dispose();
        }

        public void Connect()
        {
            // Builds and connects a fresh client and stores it in the field; this is the way back
            // to a usable instance after Disconnect.
            client = CreateClient(hostModel);
        }
        public void Disconnect()
        {
            client?.Disconnect();
            client?.Dispose();
            // The null-forgiving value only silences the nullable warning; any member other than
            // Connect called after this will dereference null.
            client = null!;
        }

        /// <summary>
        /// Offers password, keyboard-interactive and, when a key file is configured, private-key
        /// authentication, and the server chooses among them. No logger is passed from the
        /// constructor or Connect, so the status line is written only by callers that supply one.
        /// </summary>
        private SftpClient CreateClient(HostModel hostModel, ISenderLogger? logger = null)
        {
            logger?.Log(Level.Status, string.Format(Resources.STATUS_CREATING_SFTP_CLIENT, hostModel));
            List<AuthenticationMethod> methods = new List<AuthenticationMethod>();

            PasswordAuthenticationMethod am = new PasswordAuthenticationMethod(hostModel.SftpClientModel.User, hostModel.SftpClientModel.Pswd);
            methods.Add(am);

            KeyboardInteractiveAuthenticationMethod imethod = new KeyboardInteractiveAuthenticationMethod(hostModel.SftpClientModel.User);
            // Keyboard-interactive login is answered automatically: every prompt, whatever it
            // asks, receives the stored password.
            imethod.AuthenticationPrompt += (sender, args) => {
                foreach (var prompt in args.Prompts)
                {
                    prompt.Response = hostModel.SftpClientModel.Pswd;
                }
            };
            methods.Add(imethod);

            if (!string.IsNullOrEmpty(hostModel.SftpClientModel.KeyFileName))
            {
                try
                {
                    // The same Pswd value serves as the passphrase for the private key file.
                    var keyFile = new PrivateKeyFile(hostModel.SftpClientModel.KeyFileName, hostModel.SftpClientModel.Pswd);
                    PrivateKeyAuthenticationMethod ky = new PrivateKeyAuthenticationMethod(hostModel.SftpClientModel.User, new[] { keyFile });
                    methods.Add(ky);
                }
                catch (System.Exception err)
                {
                    // Any failure to load the key becomes a plain Exception that keeps only the
                    // original message text, not the inner exception.
                    throw new Exception(Resources.SFTP_ERROR_INVALID_KEY + " " + err.Message);
                }
            }
            // hostModel.Name is the network address dialled, and the configured port is narrowed
            // to int.
            ConnectionInfo cinfo = new ConnectionInfo(hostModel.Name, (int)hostModel.SftpClientModel.Port, hostModel.SftpClientModel.User, methods.ToArray());
            SftpClient sc = new SftpClient(cinfo);
            sc.Connect();
            return sc;
        }

        public Task<StreamReader> OpenAsync(string fileName, bool unicode)
        {
            // The reader is already open when it is wrapped in a completed task; the caller owns
            // it and must dispose it.
            return Task.FromResult(client.OpenText(fileName));
        }

        public Tuple<long, DateTime> GetFileInfo(string fileName)
        {
            var file = client.Get(fileName);
            return Tuple.Create(file.Length, file.LastWriteTime);
        }

        public FileSystemItemModel GetFile(string fileName)
        {
            var file = client.Get(fileName);
            return new FileSystemItemModel(file.Name, (ulong)file.Length, file.LastWriteTime, file.LastWriteTime, file.LastAccessTime);
        }

        public List<string> GetMatchingFiles(string mask, bool usePreviousDay)
        {
            return PathUtil.GetMatchingFiles(client, mask, usePreviousDay);
        }

        public List<string> GetMatchingDirectories(string mask, bool monitorSubDirectories, bool usePreviousDay)
        {
            return PathUtil.GetMatchingDirectories(client, mask, monitorSubDirectories, usePreviousDay);
        }

        /// <summary>
        /// Removes a leading Share.HOSTNAME marker, then turns backslashes into slashes under a
        /// "//name/" prefix; for example, Name "srv" and directory "logs\app" give
        /// "//srv/logs/app".
        /// </summary>
        public static string GetUncPathFromGenericPath(HostModel hostModel, string directory)
        {
            if (directory.StartsWith(Share.HOSTNAME))
            {
                directory = directory.Remove(0, Share.HOSTNAME.Length);
            }
            return string.Format(@"//{0}/{1}", hostModel.Name, directory.Replace('\\', '/'));
        }

        public override bool FileExists(string fileName)
        {
            return client.Exists(fileName);
        }

        /// <summary>
        /// Exists reports any entry at the path, so a regular file with this name also yields true
        /// here.
        /// </summary>
        public override bool DirectoryExists(string fileName)
        {
            return client.Exists(fileName);
        }

        public override List<string> GetFiles(string directory, string mask)
        {
            List<string> files = new();
            // Only bare entry names are collected, not full paths, so callers must join them to
            // the directory themselves.
            foreach (var file in client.GetFiles(directory, mask))
            {
                files.Add(file.Name);
            }
            return files;
        }


        /// <summary>
        /// Command 'ls'
        /// </summary>
        /// <param name="path"></param>
        /// <param name="filter"></param>
        /// <param name="showFiles"></param>
        /// <returns></returns>
        public FileSystemItemModel[] Read(string path, string filter, bool showFiles)
        {
            // Normalises the path, swaps a host-prefixed path for the host's UNC form, and maps an
            // empty path to "." so the session's current directory is listed.
            path = CBPath.EscapePath(path, false);
            if (path.StartsWith(Share.HOSTNAME))
            {
                path = hostModel.GetUncPathFromGenericPath(path);
            }
            Dictionary<string, FileSystemItemModel> dict = new Dictionary<string, FileSystemItemModel>();
            if (String.IsNullOrEmpty(path))
            {
                path = ".";
            }
            var list = client.ListDirectory(path);
            foreach (var file in list)
            {
                if (file.IsDirectory)
                {
                    // "." and any "Application Data" directory are hidden, while ".." is not
                    // filtered and appears as a directory entry.
                    if (file.Name != "." && file.Name != "Application Data")
                    {
                        // The dictionary keeps the first entry for each name, so duplicate names
                        // from the listing appear once.
                        if (!dict.ContainsKey(file.Name))
                        {
                            dict.Add(file.Name, new FileSystemItemModel(file.Name, FileSystemItemTypes.Directory));
                        }
                    }
                }
                else if (showFiles && file.IsRegularFile)
                {
                    if (!dict.ContainsKey(file.Name))
                    {
                        dict.Add(file.Name, new FileSystemItemModel(file.Name, (ulong)file.Length, file.LastWriteTime, file.LastWriteTime, file.LastAccessTime));
                    }
                }
            }
            // Sorts first by the item type, then by name.
            return dict.Values.OrderBy(x => x.Type).ThenBy(x => x.Name).ToArray();
        }

        public override async Task<bool> UploadAsync(FileStream stream, string targetFileName)
        {
            // The third argument allows an existing remote file to be overwritten. The method
            // returns true or throws; it never returns false.
            client.UploadFile(stream, targetFileName, true);
            await Task.CompletedTask;
            return true;
        }

        public override async Task<bool> DownloadAsync(FileStream stream,string sourceFileName)
        {
            client.DownloadFile(sourceFileName, stream);
            await Task.CompletedTask;
            return true;
        }

        /// <summary>
        /// Command 'rm'
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public async Task DeleteAsync(string path)
        {
            // GetAttributes needs the path to exist. A regular file is removed directly, and
            // anything else is treated as a directory tree.
            if (await IsFileAsync(path))
            {
                client.Delete(path);
            }
            else
            {
                // Subdirectories are emptied and removed first, then the files, and last the
                // directory itself, because a non-empty remote directory cannot be removed.
                var directories = GetDirectoryList(path);
                foreach (var directory in directories)
                {
                    // Server listings include "." and "..", and recursing into them would revisit
                    // this directory or climb to its parent.
                    if (directory.Name == "." || directory.Name == "..")
                    {
                        continue;
                    }
                    DeleteRecursively(path, directory);
                }
                var files = GetFileList(path);
                foreach (var file in files)
                {
                    client.Delete(path + "/" + file.Name);
                }
                client.Delete(path);
            }
        }

        /// <summary>
        /// Removes the child directory named by fsItemModel under path, depth first, in the same
        /// order as DeleteAsync: subdirectories, then files, then the directory itself.
        /// </summary>
        private void DeleteRecursively(string path, FileSystemItemModel fsItemModel)
        {
            string directoryName = path + "/" + fsItemModel.Name;
            var directories = GetDirectoryList(directoryName);
            foreach (var directory in directories)
            {
                if (directory.Name == "." || directory.Name == "..")
                {
                    continue;
                }
                DeleteRecursively(directoryName, directory);
            }
            var files = GetFileList(directoryName);
            foreach (var file in files)
            {
                client.Delete(directoryName + "/" + file.Name);
            }
            client.Delete(directoryName);
        }

        /// <summary>
        /// Command 'isFile'
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private async Task<bool> IsFileAsync(string path)
        {
            var attributes = client.GetAttributes(path);
            await Task.CompletedTask;
            return attributes.IsRegularFile;
        }

        /// <summary>
        /// Command 'isDirectory'
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public async Task<bool> IsDirectoryAsync(string path)
        {
            var attributes = client.GetAttributes(path);
            await Task.CompletedTask;
            return attributes.IsDirectory;
        }

        /// <summary>
        /// Command 'ls'
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public IEnumerable<FileSystemItemModel> GetList(string path)
        {
            // Differs from Read: there is no path normalisation, no de-duplication and no sorting,
            // and "." and ".." are returned as directories.
            var directory = client.ListDirectory(path);
            foreach (var file in directory)
            {
                if (file.IsDirectory == true && file.Name == "Application Data")
                {
                    continue;
                }

                if (file.IsDirectory)
                {
                    yield return new FileSystemItemModel(file.Name, FileSystemItemTypes.Directory);
                }
                else if (file.IsRegularFile)
                {
                    yield return new FileSystemItemModel(file.Name, (ulong)file.Length, file.LastWriteTime, file.LastWriteTime, file.LastAccessTime);
                }
            }
        }

        /// <summary>
        /// Lists the regular files of a directory
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public IEnumerable<FileSystemItemModel> GetFileList(string path)
        {
            // As an iterator, the remote listing is fetched only when enumeration starts, not when
            // the method is called.
            var directory = client.ListDirectory(path);
            foreach (var file in directory)
            {
                if (file.IsRegularFile)
                {
                    yield return new FileSystemItemModel(file.Name, (ulong)file.Length, file.LastWriteTime, file.LastWriteTime, file.LastAccessTime);
                }
            }
        }

        /// <summary>
        /// Command 'ls -d'
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public IEnumerable<FileSystemItemModel> GetDirectoryList(string path, bool enableReparsePoints)
        {
            return GetDirectoryList(path);
        }

        public IEnumerable<FileSystemItemModel> GetDirectoryList(string path)
        {
            // Keeps "." and ".." as well as real subdirectories, so callers that recurse must skip
            // them.
            var directory = client.ListDirectory(path);
            foreach (var file in directory)
            {
                if (file.IsDirectory)
                {
                    yield return new FileSystemItemModel(file.Name, FileSystemItemTypes.Directory);
                }
            }
        }

        /// <summary>
        /// Command 'get'
        /// </summary>
        /// <param name="fullName"></param>
        /// <returns></returns>
        public async Task<byte[]> DownloadFile(string fullName)
        {
            return await DownloadSftpFile(fullName);
        }

        /// <summary>
        /// Command 'sha256sum'
        /// </summary>
        /// <param name="fullName"></param>
        /// <returns></returns>
        public async Task<byte[]> ComputeFileHash(string fullName)
        {
            return await ComputeSftpFileHash(fullName);
        }

        private async Task<byte[]> ComputeSftpFileHash(string fullName)
        {
            await Task.CompletedTask;
            // The whole file is buffered in memory before hashing, so memory use grows with the
            // file size; the result is the 32-byte digest.
            SHA256 sha256 = SHA256.Create();
            using (var stream = new MemoryStream())
            {
                client.DownloadFile(fullName, stream);
                stream.Seek(0, SeekOrigin.Begin);
                return sha256.ComputeHash(stream);
            }
        }

        private async Task<byte[]> DownloadSftpFile(string path)
        {
            await Task.CompletedTask;
            using (var ms = new MemoryStream())
            {
                client.DownloadFile(path, ms);
                ms.Seek(0, SeekOrigin.Begin);

                return ms.ToArray();
            }
        }

        public async Task DownloadFile(string fullName, FileStream fs)
        {
            // Bytes are written at the stream's current position, and the caller keeps ownership
            // of the stream and must close it.
            client.DownloadFile(fullName, fs);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Command 'mkdir'
        /// </summary>
        /// <param name="path"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public async Task<FileSystemItemModel> CreateDirectory(string path, string name)
        {
            // The parent and the new name are joined with "/". The returned model carries only the
            // short name.
            string fullName = path + "/" + name;
            client.CreateDirectory(fullName);
            await Task.CompletedTask;
            return new FileSystemItemModel(name, FileSystemItemTypes.Directory);
        }
    }
}
