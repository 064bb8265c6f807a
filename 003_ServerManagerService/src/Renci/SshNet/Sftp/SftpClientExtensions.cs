/*
 * Lists one SFTP directory without recursion and returns the regular files whose names match a
 * mask, which XPath.CreateRegEx turns into a regular expression.
 */
using Renci.SshNet.Sftp;
using System.Collections.Generic;
using System.Linq;
using XPlatformWindowsShared.IO;

namespace Renci.SshNet.Sftp
{
    public static class SftpClientExtensions
    {
        public static SftpFile[] GetFiles(this SftpClient value, string directory, string fileMask)
        {
            System.Text.RegularExpressions.Regex regEx = XPath.CreateRegEx(fileMask);
            var files = new List<SftpFile>();
            foreach (var file in value.ListDirectory(directory))
            {
                // IsRegularFile drops directories, symbolic links and other special entries before
                // the name test.
                if (file.IsRegularFile)
                {
                    if (regEx.IsMatch(file.Name))
                    {
                        files.Add(file);
                    }
                }
            }
            return files.OrderBy(i => i.Name).ToArray();
        }
    }
}
