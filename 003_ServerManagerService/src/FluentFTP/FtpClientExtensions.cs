/*
 * Lists one FTP directory without recursion and returns the file entries whose names match a mask,
 * which XPath.CreateRegEx turns into a regular expression.
 */
using FluentFTP;
using System;
using System.Collections.Generic;
using System.Linq;
using XPlatformWindowsShared.IO;

namespace FluentFTP
{
    public static class FtpClientExtensions
    {
        public static FtpListItem[] GetFiles(this FtpClient value, string directory, string fileMask)
        {
            System.Text.RegularExpressions.Regex regEx = XPath.CreateRegEx(fileMask);
            var files = new List<FtpListItem>();
            foreach (var file in value.GetListing(directory))
            {
                // Only file entries are kept, so directories and links are dropped before the name
                // test.
                if (file.Type == FtpFileSystemObjectType.File)
                {
                    if (regEx.IsMatch(file.Name))
                    {
                        files.Add(file);
                    }
                }
            }
            // Sorting uses the default string comparer, which is culture-sensitive; no matches
            // give an empty array.
            return files.OrderBy(i => i.Name).ToArray();
        }
    }
}
