using System;
using System.IO;

namespace XPlatformShared
{
    /// <summary>
    /// The share a path is on: "\\srv\D$\logs" is on share "D$" of server "srv" (a disk share,
    /// drive "D:"); "C:\logs" and "/var/log" are on a local disk of this machine.
    /// </summary>
    public class Share
    {
        /// <summary>
        /// Marker at the start of a generic path that stands for the host the path belongs to.
        /// </summary>
        public const string HOSTNAME = "{HOSTNAME}";

        public Share(string path)
        {
            AccessPath = path;
            if (path != null && (path.StartsWith("\\\\") || path.StartsWith("//")))
            {
                var parts = path.Substring(2).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                Server = parts.Length > 0 ? parts[0] : string.Empty;
                NetName = parts.Length > 1 ? parts[1] : string.Empty;
                IsLocalDisk = false;
                if (NetName.Length == 2 && NetName[1] == '$' && char.IsLetter(NetName[0]))
                {
                    IsDiskShare = true;
                    DriveLetter = char.ToUpperInvariant(NetName[0]) + ":";
                }
                Root = new DirectoryInfo("\\\\" + Server + "\\" + NetName);
            }
            else
            {
                Server = NetworkUtil.LocalHostName;
                IsLocalDisk = true;
                if (path != null && path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
                {
                    IsDiskShare = true;
                    DriveLetter = char.ToUpperInvariant(path[0]) + ":";
                    NetName = DriveLetter[0] + "$";
                    Root = new DirectoryInfo(DriveLetter + "\\");
                }
                else
                {
                    var root = string.IsNullOrEmpty(path) ? Path.DirectorySeparatorChar.ToString() : Path.GetPathRoot(Path.GetFullPath(path));
                    DriveLetter = root;
                    NetName = root;
                    Root = new DirectoryInfo(root);
                }
            }
        }

        /// <summary>
        /// The path as given.
        /// </summary>
        public string AccessPath { get; }
        /// <summary>
        /// The server the share is on; this machine's name for a local path.
        /// </summary>
        public string Server { get; }
        /// <summary>
        /// The share's name ("D$", "logs").
        /// </summary>
        public string NetName { get; }
        public bool IsLocalDisk { get; }
        /// <summary>
        /// A whole Windows disk (an administrative share or a local drive path) rather than a folder share
        /// or a Unix path.
        /// </summary>
        public bool IsDiskShare { get; }
        /// <summary>
        /// "D:" for a disk, or the root ("/") of a local Unix path.
        /// </summary>
        public string DriveLetter { get; }
        public DirectoryInfo Root { get; }

        public override string ToString()
        {
            return AccessPath;
        }

        /// <summary>How a path on an administrative share is shown ("\\srv\D$\a.log" gives "D:\a.log").</summary>
        public static string GetCaptionFromUnc(string path)
        {
            return LibraryExtensions.GetCaptionFromUnc(path);
        }
    }
}
