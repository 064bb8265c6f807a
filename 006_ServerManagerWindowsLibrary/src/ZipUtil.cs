/*
 * Creates and extracts zip archives with optional passwords. Each public method hands off to the
 * matching XFile method when the password is null or empty, and otherwise works with SharpZipLib
 * directly. Password-protected Compress overloads delete any existing archive, write each file
 * through WriteFile at compression level 9 with AES entries, and return the archive path.
 * Extraction opens a ZipFile with the password, resolves each target through GetEntryPath so no
 * entry escapes its folder, and writes it through ReadFile.
 */
namespace ServerManagerWindowsLibrary
{
	using ICSharpCode.SharpZipLib.Core;
	using ICSharpCode.SharpZipLib.Zip;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using XPlatformShared.IO;

	public static class ZipUtil
	{
		public static String Compress(String fileName, String? pswd = null)
		{
			if (String.IsNullOrEmpty(pswd)) return XFile.Compress(fileName);

			var fi = new FileInfo(fileName);

			// The archive goes in the file's own folder and is named after the file minus its last
			// extension, so C:\logs\app.log becomes C:\logs\app.zip.
			String fileNameWithoutExtension;
			if (!String.IsNullOrEmpty(fi.Extension))
			{
				var index = fi.Name.LastIndexOf(fi.Extension);
				fileNameWithoutExtension = (index > -1) ? fi.Name.Substring(0, index) : fi.Name;
			}
			else
			{
				fileNameWithoutExtension = fi.Name;
			}

			var zipFileName = fi.Directory.FullName + "\\" + fileNameWithoutExtension + ".zip";
			if (File.Exists(zipFileName)) File.Delete(zipFileName);

			using (var stream = new ZipOutputStream(File.Create(zipFileName)))
			{
				stream.SetLevel(9);

				if (!String.IsNullOrEmpty(pswd)) stream.Password = pswd;

				WriteFile(stream, new FileInfo(fileName));

				stream.Finish();
				stream.Close();
			}

			return zipFileName;
		}

		public static String Compress(String zipFileName, IEnumerable<FileInfo> fis, String? pswd = null)
		{
			if (String.IsNullOrEmpty(pswd)) return XFile.Compress(zipFileName, fis);

			// A missing .zip suffix is appended, with a case-insensitive check, so backup.ZIP
			// stays as is while backup becomes backup.zip.
			if (!zipFileName.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase)) zipFileName += ".zip";

			if (File.Exists(zipFileName)) File.Delete(zipFileName);

			using (var stream = new ZipOutputStream(File.Create(zipFileName)))
			{
				stream.SetLevel(9);

				if (!String.IsNullOrEmpty(pswd)) stream.Password = pswd;

				foreach (var fi in fis)
				{
					WriteFile(stream, fi);
				}

				stream.Finish();
				stream.Close();
			}

			return zipFileName;
		}

		public static String Compress(String zipFileName, String[] fileNames, String? pswd = null)
		{
			if (String.IsNullOrEmpty(pswd)) return XFile.Compress(zipFileName, fileNames);

			if (!zipFileName.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase)) zipFileName += ".zip";

			if (File.Exists(zipFileName)) File.Delete(zipFileName);

			using (var stream = new ZipOutputStream(File.Create(zipFileName)))
			{
				stream.SetLevel(9);

				if (!String.IsNullOrEmpty(pswd)) stream.Password = pswd;

				foreach (var fn in fileNames)
				{
					WriteFile(stream, new FileInfo(fn));
				}

				stream.Finish();
				stream.Close();
			}

			return zipFileName;
		}

		public static String Compress(String zipFileName, IEnumerable<FileInfo> fis, String root, String? pswd = null)
		{
			if (String.IsNullOrEmpty(pswd)) return XFile.Compress(zipFileName, fis, root);

			if (!zipFileName.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase)) zipFileName += ".zip";

			if (File.Exists(zipFileName)) File.Delete(zipFileName);

			using (var stream = new ZipOutputStream(File.Create(zipFileName)))
			{
				stream.SetLevel(9);

				if (!String.IsNullOrEmpty(pswd)) stream.Password = pswd;

				String? currFullName = null;
				foreach (var fi in fis)
				{
					// A file in a subfolder of root keeps its relative folder as the entry path. A
					// file directly in root, or outside it, goes to the archive's top level.
					if (fi.FullName.StartsWith(root, StringComparison.InvariantCultureIgnoreCase) && fi.Directory.FullName.Length > root.Length)
					{
						// For example, root C:\data and file C:\data\a\b\f.txt give a/b/, so the
						// entry is a/b/f.txt. Backslashes become forward slashes and a trailing
						// slash is ensured.
						var cfn = fi.Directory.FullName.Substring(root.Length).TrimStart('\\', '/');
						if (!String.IsNullOrEmpty(cfn))
						{
							cfn = cfn.Replace("\\", "/");
							if (!cfn.EndsWith("/")) cfn += "/";
						}

						if (currFullName != cfn) currFullName = cfn;

						WriteFile(stream, currFullName, fi);
					}
					else
					{
						WriteFile(stream, fi);
					}
				}
			}

			return zipFileName;
		}

		public static IEnumerable<String> DecompressFiles(String fileName, String? pswd = null)
		{
			if (String.IsNullOrEmpty(pswd)) return XFile.DecompressFiles(fileName);

			var result = new List<String>();

			var fi = new FileInfo(fileName);
			using (var fs = File.OpenRead(fileName))
			{
				using (var zf = new ZipFile(fs))
				{
					if (!String.IsNullOrEmpty(pswd)) zf.Password = pswd;

					// Each entry is written under the archive's own folder, replacing any existing
					// file, and its full path is added to the returned list.
					foreach (ZipEntry zipEntry in zf)
					{
						var fn = GetEntryPath(fi.Directory.FullName, zipEntry.Name);
						XFile.Delete(fn);

						ReadFile(zf, zipEntry, fn);
						result.Add(fn);
					}
				}
			}

			return result;
		}

		public static String? Decompress(String fileName, String? pswd = null)
		{
			if (String.IsNullOrEmpty(pswd)) return XFile.Decompress(fileName);

			var fi = new FileInfo(fileName);
			using (var fs = File.OpenRead(fileName))
			{
				using (var zf = new ZipFile(fs))
				{
					if (!String.IsNullOrEmpty(pswd)) zf.Password = pswd;

					// Zero entries throws. One entry is extracted beside the archive and its path
					// is returned. With more entries nothing is extracted: Explorer is opened on
					// the archive and null is returned.
					switch (zf.Count)
					{
						case 0:
							throw new Exception($"Zip file does not contain any files.");

						case 1:
							var zipEntry = zf[0];
							var fn = GetEntryPath(fi.Directory.FullName, zipEntry.Name);
							if (File.Exists(fn)) File.Delete(fn);

							ReadFile(zf, zipEntry, fn);

							return fn;

						default:
							Process.Start("explorer.exe", fileName);
							return null;
					}
				}
			}
		}

		public static String? Decompress(String fileName, String destinationPath, String? pswd = null)
		{
			if (String.IsNullOrEmpty(pswd)) return XFile.Decompress(fileName, destinationPath);

			var fi = new FileInfo(fileName);
			using (var fs = File.OpenRead(fileName))
			{
				using (var zf = new ZipFile(fs))
				{
					if (!String.IsNullOrEmpty(pswd)) zf.Password = pswd;

					switch (zf.Count)
					{
						case 0:
							throw new Exception($"Zip file does not contain any files.");

						case 1:
							var zipEntry = zf[0];

							// Here destinationPath is treated as a folder and is replaced by the
							// full path of the entry inside it.
							destinationPath = GetEntryPath(destinationPath, zipEntry.Name);
							if (File.Exists(destinationPath)) File.Delete(destinationPath);

							ReadFile(zf, zipEntry, destinationPath);

							return destinationPath;

						default:
							Process.Start("explorer.exe", fileName);
							return null;
					}
				}
			}
		}

		/// <summary>
		/// Resolves an entry name against baseDirectory, or the current directory when that is
		/// empty, and throws if the result lies outside it. The trailing separator stops C:\out
		/// from accepting C:\out2\x. An entry ..\x.txt under C:\out resolves to C:\x.txt and is
		/// rejected.
		/// </summary>
		private static String GetEntryPath(String baseDirectory, String entryName)
		{
			var root = String.IsNullOrEmpty(baseDirectory) ? Directory.GetCurrentDirectory() : Path.GetFullPath(baseDirectory);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;

			var fn = Path.GetFullPath(Path.Combine(root, entryName));
			if (!fn.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException($"Zip entry '{entryName}' lies outside the destination folder.");

			return fn;
		}

		private static void WriteFile(ZipOutputStream stream, FileInfo fi)
		{
			WriteFile(stream, null, fi);
		}

		private static void WriteFile(ZipOutputStream stream, String? pathInZip, FileInfo fi)
		{
			// With no pathInZip the entry name is the bare file name; otherwise the file name is
			// joined under that folder path.
			var zipEntry = new ZipEntry(pathInZip == null ? fi.Name : Path.Combine(pathInZip, fi.Name));
			// A password makes SharpZipLib encrypt the entry with AES using a 256-bit key.
			if (!String.IsNullOrEmpty(stream.Password)) zipEntry.AESKeySize = 256;
			stream.PutNextEntry(zipEntry);

			var buffer = new Byte[4096];
			using (var fs = File.OpenRead(fi.FullName))
			{
				Int32 sourceBytes;
				// After PutNextEntry writes the entry header, the file is copied in 4096-byte
				// blocks until Read returns 0.
				do
				{
					sourceBytes = fs.Read(buffer, 0, buffer.Length);
					stream.Write(buffer, 0, sourceBytes);
				}
				while (sourceBytes > 0);
			}
		}

		private static void ReadFile(ZipFile zf, ZipEntry zipEntry, String fileName)
		{
			var buffer = new Byte[4096];
			Directory.CreateDirectory(Path.GetDirectoryName(fileName)!);
			using (var zipStream = zf.GetInputStream(zipEntry))
			using (Stream fsOutput = File.Create(fileName))
			{
				StreamUtils.Copy(zipStream, fsOutput, buffer);
			}
		}
	}
}
