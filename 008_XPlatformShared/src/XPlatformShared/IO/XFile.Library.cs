using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace XPlatformShared.IO
{
    /// <summary>
    /// File helpers of the libraries: opening, deleting and moving files, temporary names, zip
    /// archives without a password, and file-name cleaning.
    /// </summary>
    public static partial class XFile
    {
        /// <summary>
        /// Opens the file, creating its folder first when the file is created.
        /// </summary>
        public static FileStream Open(string fileName, FileMode mode, FileAccess access, FileShare share)
        {
            if (mode == FileMode.Create || mode == FileMode.CreateNew || mode == FileMode.OpenOrCreate || mode == FileMode.Append)
            {
                var directory = Path.GetDirectoryName(fileName);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            return new FileStream(fileName, mode, access, share);
        }

        /// <summary>
        /// Deletes the file if it exists; a missing file or folder is not an error. True when a
        /// file was deleted.
        /// </summary>
        public static bool Delete(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                File.Delete(fileName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves the file; with overwrite set, a file already at the destination is replaced.
        /// </summary>
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            if (overwrite)
            {
                Delete(destFileName);
            }
            File.Move(sourceFileName, destFileName);
        }

        /// <summary>
        /// A new, unique file name with that extension (e.g. ".dat") in the temporary folder; the
        /// file is not created.
        /// </summary>
        public static string GetTempFileName(string extension)
        {
            if (!string.IsNullOrEmpty(extension) && !extension.StartsWith("."))
            {
                extension = "." + extension;
            }
            return Path.Combine(GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// Replaces the characters a file name may not hold (\ / : * ? " &lt; &gt; |) with "_", so a
        /// path or text can become part of a file name.
        /// </summary>
        public static string ReplaceReservedCharacters(this string value)
        {
            if (value == null)
            {
                return null;
            }
            var reserved = new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
            var chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(reserved, chars[i]) > -1 || char.IsControl(chars[i]))
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Zips the file beside itself, its extension swapped for ".zip" ("C:\a\log.txt" gives
        /// "C:\a\log.zip"), and returns the archive's name.
        /// </summary>
        public static string Compress(string fileName)
        {
            var fi = new FileInfo(fileName);
            var zipFileName = Path.Combine(fi.DirectoryName, Path.GetFileNameWithoutExtension(fi.Name) + ".zip");
            return Compress(zipFileName, new[] { fi });
        }

        public static string Compress(string zipFileName, string[] fileNames)
        {
            return Compress(zipFileName, fileNames.Select(f => new FileInfo(f)));
        }

        /// <summary>
        /// Zips the files at the top level of the archive; ".zip" is added to the name when
        /// missing, and an existing archive is replaced.
        /// </summary>
        public static string Compress(string zipFileName, IEnumerable<FileInfo> fis)
        {
            return Compress(zipFileName, fis, null);
        }

        /// <summary>
        /// Zips the files; files below root keep their folder relative to root in the archive.
        /// </summary>
        public static string Compress(string zipFileName, IEnumerable<FileInfo> fis, string root)
        {
            if (!zipFileName.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
            {
                zipFileName += ".zip";
            }
            Delete(zipFileName);
            using (var archive = ZipFile.Open(zipFileName, ZipArchiveMode.Create))
            {
                foreach (var fi in fis)
                {
                    var entryName = fi.Name;
                    if (!string.IsNullOrEmpty(root) && fi.FullName.StartsWith(root, StringComparison.InvariantCultureIgnoreCase))
                    {
                        entryName = fi.FullName.Substring(root.Length).TrimStart('\\', '/').Replace('\\', '/');
                    }
                    archive.CreateEntryFromFile(fi.FullName, entryName, CompressionLevel.Optimal);
                }
            }
            return zipFileName;
        }

        /// <summary>
        /// Extracts every entry into directory (beside the archive when none is given), replacing
        /// files of the same name, and returns their paths. An entry that would land outside that
        /// folder is refused.
        /// </summary>
        public static IEnumerable<string> DecompressFiles(string fileName, string directory = null)
        {
            var result = new List<string>();
            directory = directory ?? new FileInfo(fileName).DirectoryName;
            using (var archive = ZipFile.OpenRead(fileName))
            {
                foreach (var entry in archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)))
                {
                    var target = GetEntryPath(directory, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                    result.Add(target);
                }
            }
            return result;
        }

        /// <summary>
        /// Extracts a single-entry archive into directory (beside itself when none is given) and
        /// returns the file's path; an archive with several entries is extracted whole and null is
        /// returned.
        /// </summary>
        public static string Decompress(string fileName, string directory = null)
        {
            var files = DecompressFiles(fileName, directory).ToList();
            if (files.Count == 0)
            {
                throw new InvalidDataException("Zip file does not contain any files.");
            }
            return files.Count == 1 ? files[0] : null;
        }

        private static string GetEntryPath(string baseDirectory, string entryName)
        {
            var root = Path.GetFullPath(baseDirectory);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            var path = Path.GetFullPath(Path.Combine(root, entryName));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Zip entry '{entryName}' lies outside the destination folder.");
            }
            return path;
        }
    }
}
