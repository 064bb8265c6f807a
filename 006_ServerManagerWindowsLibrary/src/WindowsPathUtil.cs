/*
 * Expands a host's path pattern into concrete file or directory paths. Each method first runs the
 * pattern through CBPath.EscapePathEx, then branches on CBPath.IsMask. A mask is split at its last
 * backslash into a directory and a file pattern, while a plain path is treated as a file or a
 * directory. A directory that does not exist gives an empty list rather than an error; only a mask
 * without any backslash throws.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.IO;

namespace ServerManagerWindowsLibrary
{
    public static class WindowsPathUtil
    {
        /// <summary>
        /// For a mask, lists the files in the directory that match the pattern. For a plain path,
        /// returns the file itself if it exists, otherwise the top-level files of the directory, or
        /// an empty list.
        /// </summary>
        public static List<string> GetMatchingFiles(HostModel hostModel, string mask, bool usePreviousDay)
        {
            List<string> files = new List<string>();

            string path = CBPath.EscapePathEx(hostModel, mask, usePreviousDay);

            if (CBPath.IsMask(path))
            {
                // For C:\logs\app*.log the last backslash is at index 7, so the directory is
                // C:\logs; after position++ skips the separator, the pattern is app*.log.
                int position = path.LastIndexOf('\\');
                if (position == -1)
                {
                    throw new System.Exception(Resources.MASK_INVALID);
                }

                string directory = path.Substring(0, position++);
                string mask2 = path.Substring(position, path.Length - position);

                DirectoryInfo di = new DirectoryInfo(directory);

                if (di.Exists)
                {
                    // GetFiles matches the pattern in this directory only; subdirectories are not
                    // searched.
                    FileInfo[] fileInfos = di.GetFiles(mask2);

                    foreach (FileInfo fi in fileInfos)
                    {
                        files.Add(fi.FullName);
                    }
                }
            }
            else
            {
                if (File.Exists(path))
                {
                    FileInfo fileInfo = new FileInfo(path);
                    files.Add(fileInfo.FullName);
                }
                else
                {
                    DirectoryInfo di = new DirectoryInfo(path);

                    if (di.Exists)
                    {
                        FileInfo[] fileInfos = di.GetFiles();

                        foreach (FileInfo fi in fileInfos)
                        {
                            files.Add(fi.FullName);
                        }
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Returns directories rather than files. For a mask, only the directory part is used and
        /// the file pattern is ignored. With monitorSubDirectories, the immediate subdirectories
        /// are listed, not the directory itself or deeper levels; without it, the single directory
        /// is returned if it exists.
        /// </summary>
        public static List<string> GetMatchingDirectories(HostModel hostModel, string mask, bool monitorSubDirectories, bool usePreviousDay)
        {
            List<string> files = new List<string>();

            string path = CBPath.EscapePathEx(hostModel, mask, usePreviousDay);

            if (CBPath.IsMask(path))
            {
                int position = path.LastIndexOf('\\');
                if (position == -1)
                {
                    throw new System.Exception(Resources.MASK_INVALID);
                }

                string directory = path.Substring(0, position++);

                DirectoryInfo di = new DirectoryInfo(directory);

                if (di.Exists)
                {
                    if (monitorSubDirectories)
                    {
                        DirectoryInfo[] dis = di.GetDirectories();

                        foreach (DirectoryInfo di2 in dis)
                        {
                            files.Add(di2.FullName);
                        }
                    }
                    else
                    {
                        files.Add(di.FullName);
                    }
                }
            }
            else
            {
                DirectoryInfo di = new DirectoryInfo(path);

                if (di.Exists)
                {
                    if (monitorSubDirectories)
                    {
                        DirectoryInfo[] dis = di.GetDirectories();

                        foreach (DirectoryInfo di2 in dis)
                        {
                            files.Add(di2.FullName);
                        }
                    }
                    else
                    {
                        files.Add(di.FullName);
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Matches files the same way as the three-argument GetMatchingFiles and also returns the
        /// expanded path through escapedPath. escapedPath is assigned before any file lookup, so it
        /// is available even when the list is empty.
        /// </summary>
        public static List<string> GetMatchingFiles(HostModel hostModel, string mask, bool usePreviousDay, out string escapedPath)
        {
            List<string> files = new List<string>();

            escapedPath = CBPath.EscapePathEx(hostModel, mask, usePreviousDay);

            if (CBPath.IsMask(escapedPath))
            {
                int position = escapedPath.LastIndexOf('\\');
                if (position == -1)
                {
                    throw new System.Exception(Resources.MASK_INVALID);
                }

                string directory = escapedPath.Substring(0, position++);
                string mask2 = escapedPath.Substring(position, escapedPath.Length - position);

                DirectoryInfo di = new DirectoryInfo(directory);

                if (di.Exists)
                {
                    FileInfo[] fileInfos = di.GetFiles(mask2);

                    foreach (FileInfo fi in fileInfos)
                    {
                        files.Add(fi.FullName);
                    }
                }
            }
            else
            {
                if (File.Exists(escapedPath))
                {
                    FileInfo fileInfo = new FileInfo(escapedPath);
                    files.Add(fileInfo.FullName);
                }
                else
                {
                    DirectoryInfo di = new DirectoryInfo(escapedPath);

                    if (di.Exists)
                    {
                        FileInfo[] fileInfos = di.GetFiles();

                        foreach (FileInfo fi in fileInfos)
                        {
                            files.Add(fi.FullName);
                        }
                    }
                }
            }

            return files;
        }
    }
}
