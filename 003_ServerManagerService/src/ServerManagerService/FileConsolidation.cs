/*
 * Copies or moves each matched file from a monitored directory into an output directory. Each file
 * is then optionally compressed, encrypted and signed on its own, or instead queued to be packed
 * into one archive per directory. Execute resolves the output path, resets the per-directory state
 * and hands off to the inherited Process. The per-file overrides then copy files: Windows paths go
 * through FileInfo, and Unix hosts go through fsService. FinalizeProcess builds the single
 * archive, removes the emptied folders, prunes old target files and writes verbose.log. The fields
 * filesToZip, targetFiles and sourceMinimumDT carry state between these steps for one directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;
using XPlatformShared.Formatting;
using XPlatformShared.IO;

namespace ServerManagerService {
    public class FileConsolidation : BaseDirectoryFunctionMonitor<FileConsolidationModel, FileConsolidationItemModel, FileConsolidationResultModel, FileConsolidationItemResultModel> {
        /// <summary>
        /// Cutoff computed from SourceMaxDays at the start of each Execute. Copied source files
        /// last written before it are deleted when SourceDeleteFiles is set.
        /// </summary>
        private DateTime sourceMinimumDT;
        /// <summary>
        /// Outputs to pack into one archive. It stays null until CompressEncryptSign queues the
        /// first file in single-zip mode, and FinalizeProcess reads null as "no archive".
        /// </summary>
        private List<FileInfo> filesToZip;
        /// <summary>
        /// Source and destination pairs for verbose.log, filled only when WriteVerboseLog is set.
        /// </summary>
        private List<string[]> targetFiles;

        public FileConsolidation(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer) : base(hostModel, template, startDateTime, observer) {
            ThrowIfNoIncludeFiles = true;
        }

        public override ResultTypes ResultType => ResultTypes.FileConsolidation;
        protected override FileConsolidationItemResultModel CreateItemResultModel(string mask, string directory) => new FileConsolidationItemResultModel(mask, directory);

        protected override async Task<int> Execute(string directory) {
            int totalNumberOfFiles = 0;
            // These are reset per directory so that one directory's archive queue and log rows
            // don't carry into the next.
            filesToZip = null;
            sourceMinimumDT = ItemModel.SourceMaxDays.GetMinimumTicks();

            targetFiles = new List<string[]>();
            var rm = new FileConsolidationItemResultModel(ItemModel.Name, directory);
            try {
                // The directory name template gets host and date/time tags first. With {PATH}, the
                // source directory (reserved characters replaced) is put in its place. Without
                // {PATH} but with subdirectory monitoring, the directory's last name is appended,
                // so C:\data\logs adds \logs.
                string fullName = ItemModel.DirectoryName.ReplaceTags(Host.Name);
                fullName = WindowsLibraryFileNameReplacementTag.ReplaceDateTimeTags(fullName);
                if (fullName.Contains("{PATH}"))
                    fullName = fullName.Replace("{PATH}", directory.ReplaceReservedCharacters());
                else if (ItemModel.MonitorSubDirectories) {
                    DirectoryInfo di = new DirectoryInfo(directory);
                    fullName = Path.Combine(fullName, di.Name);
                }
                totalNumberOfFiles = await Process(directory, fullName, rm);
                // If processing throws, the exception is stored, State and EndTime stay unset, and
                // the returned count stays 0. The result is added in both cases.
                rm.State = ResultState.Done;
                rm.EndTime = DateTime.Now;
            }
            catch (Exception ex) {
                rm.Exception = ex;
            }
            ResultModel.Add(new SResultModel(rm));
            return totalNumberOfFiles;
        }

        protected override async Task Process(FileSystemItemModel fsItemModel, string directory, string outputDirectory, FileConsolidationItemResultModel rm) {
            string filePath = directory + Host.Separator + fsItemModel.Name;
            if (Host.IsUnix) {
                await ProcessUnix(fsItemModel, filePath, directory, outputDirectory, rm);
            }
            else {
                FileInfo fi = new FileInfo(filePath);
                Process(fi, directory, outputDirectory, rm);
            }
        }

        private void Process(FileInfo fi, string directory, string outputDirectory, FileConsolidationItemResultModel rm) {
            // A file gone since it was listed is skipped without being counted.
            if (!fi.Exists) return;

            var sourceFileName = fi.Name;
            string outputFileName = sourceFileName;
            // A custom output name applies unless all files go into one shared archive, where they
            // keep their source names.
            if (!ItemModel.Compress || !ItemModel.SingleZipFile) {
                if (!string.IsNullOrEmpty(ItemModel.FileName)) {
                    outputFileName = WindowsLibraryFileNameReplacementTag.ReplaceTags(fi, ItemModel.FileName);
                }
            }
            DirectoryInfo directoryInfo = new DirectoryInfo(outputDirectory);
            if (!directoryInfo.Exists) directoryInfo.Create();
            outputFileName = Path.Combine(outputDirectory, outputFileName);

            // Any existing target is removed first, because CopyTo and MoveTo without overwrite
            // throw when the destination exists.
            XFile.ForceDelete(outputFileName);
            // The size is read before a move, because after the move fi refers to the output file.
            long size = fi.Length;
            if (!ItemModel.Move) {
                fi.CopyTo(outputFileName);
            }
            else {
                fi.MoveTo(outputFileName);
                ++rm.NumberOfSourceFilesDeleted;
                if (size > 0L) rm.SizeOfSourceFilesDeleted += (ulong)size;
            }
            // A copy or move keeps the source's write time; the target's is this run's, so
            // TargetMaxDays counts from when the file was consolidated.
            File.SetLastWriteTime(outputFileName, DateTime.Now);
            ++rm.NumberOfFilesCopied;
            if (size > 0L) rm.SizeOfFilesCopied += (ulong)size;

            // In single-zip mode the file is only queued and its name comes back unchanged.
            // Otherwise the name is replaced by the last file produced.
            outputFileName = CompressEncryptSign(outputFileName);

            if (ItemModel.WriteVerboseLog) {
                targetFiles.Add(new[] { fi.FullName, outputFileName });
            }
            if (ItemModel.Verbose) {
                Log(Level.Info, Resources.TEMPLATE_FILE_CONSOLIDATION_BACKED_UP_FILE.AppendKvps(new Dictionary<string, object>() {
                    { Resources.SOURCE , fi.FullName },
                    { Resources.DESTINATION , outputFileName }
                }));
            }

            // After a move fi points at the output file, so this test and delete run only when
            // the file was copied.
            if (!ItemModel.Move && ItemModel.SourceDeleteFiles && fi.LastWriteTime < sourceMinimumDT) {
                size = fi.Length;
                if (XFile.Delete(fi.FullName)) {
                    ++rm.NumberOfSourceFilesDeleted;
                    if (size > 0L) rm.SizeOfSourceFilesDeleted += (ulong)size;
                }
            }
        }

        private async Task ProcessUnix(FileSystemItemModel fi, string fullName, string directory, string outputDirectory, FileConsolidationItemResultModel rm) {
            string sourceFileName = fi.Name;
            string outputFileName = sourceFileName;
            if (!ItemModel.Compress || !ItemModel.SingleZipFile) {
                if (!string.IsNullOrEmpty(ItemModel.FileName)) {
                    outputFileName = WindowsLibraryFileNameReplacementTag.ReplaceTags(new FileInfo(directory + '/' + fi.Name), ItemModel.FileName);
                }
            }
            DirectoryInfo directoryInfo = new DirectoryInfo(outputDirectory);
            if (!directoryInfo.Exists) directoryInfo.Create();
            // The local output path is joined with a backslash, while fullName was built with
            // Host.Separator.
            outputFileName = outputDirectory + '\\' + outputFileName;

            XFile.ForceDelete(outputFileName);
            // The size comes from the listing model, not from the downloaded file.
            ulong size = fi.Size;

            // FileMode.Create truncates any existing file. The stream is closed before
            // CompressEncryptSign reads the file.
            using (var outputFileStream = new FileStream(outputFileName, FileMode.Create)) {
                await fsService.DownloadFile(fullName, outputFileStream);
            }

            // A move is a full download followed by a remote delete, and it counts as a source
            // deletion.
            if (ItemModel.Move) {
                await fsService.DeleteAsync(fullName);

                ++rm.NumberOfSourceFilesDeleted;
                if (size > 0L) rm.SizeOfSourceFilesDeleted += size;
            }
            ++rm.NumberOfFilesCopied;
            if (size > 0L) rm.SizeOfFilesCopied += size;

            outputFileName = CompressEncryptSign(outputFileName);

            if (ItemModel.WriteVerboseLog) {
                targetFiles.Add(new[] { fullName, outputFileName });
            }
            if (ItemModel.Verbose) {
                Log(Level.Info, Resources.TEMPLATE_FILE_CONSOLIDATION_BACKED_UP_FILE.AppendKvps(new Dictionary<string, object>() {
                    { Resources.SOURCE , fullName },
                    { Resources.DESTINATION , outputFileName }
                }));
            }

            // A file already deleted by Move is skipped here; DeleteAsync
            // is awaited without checking whether it succeeded.
            if (!ItemModel.Move && ItemModel.SourceDeleteFiles && fi.ModifiedTime < sourceMinimumDT) {
                size = fi.Size;
                await fsService.DeleteAsync(fullName);

                ++rm.NumberOfSourceFilesDeleted;
                if (size > 0L) rm.SizeOfSourceFilesDeleted += size;
            }
        }

        protected override void FinalizeProcess(string directory, string outputDirectory, FileConsolidationItemResultModel rm) {
            // filesToZip is non-null only in single-zip mode when at least one file was queued for
            // this directory.
            if (filesToZip != null) {
                DirectoryInfo directoryInfo = new DirectoryInfo(directory);
                string outputFileName;
                if (!string.IsNullOrEmpty(ItemModel.FileName)) {
                    // The archive is named by applying FileName tags to the source directory, or
                    // else by the directory's name. For example, C:\data\logs with no FileName
                    // gives <output>\logs.
                    outputFileName = WindowsLibraryFileNameReplacementTag.ReplaceTags(directoryInfo, ItemModel.FileName);
                }
                else {
                    outputFileName = directoryInfo.Name;
                }
                outputFileName = Path.Combine(outputDirectory, outputFileName);

                // ZipUtil.Compress returns the archive's actual path, which is used from here on.
                outputFileName = ZipUtil.Compress(outputFileName, filesToZip, outputDirectory, ItemModel.EncryptKey);
                // The queued copies are deleted once they are archived.
                foreach (FileInfo fi in filesToZip) {
                    XFile.ForceDelete(fi.FullName);
                }
                foreach (FileInfo fi in filesToZip) {
                    var path = fi.Directory.FullName;
                    // Walks up from each queued file's folder and deletes folders left without
                    // files. It stops at a missing folder, at one still holding files, or once the
                    // path is no longer longer than outputDirectory. For example, with output
                    // D:\out and a file in D:\out\a\b, it removes b and then a if both are empty,
                    // and stops at D:\out.
                    while (outputDirectory.Length < path.Length) {
                        var d = new DirectoryInfo(path);
                        if (!d.Exists || d.GetFiles().Length > 0) break;
                        d.Delete();
                        path = d.Parent.FullName;
                    }
                }
                if (ItemModel.Sign && !string.IsNullOrEmpty(ItemModel.SignCertificate)) {
                    try {
                        var signedFile = SignFileUtil.Sign(ItemModel.SignCertificate, ItemModel.SignCertificatePassword, outputFileName);
                        // Signing makes a separate output, and the unsigned archive is then
                        // deleted. The signed file is recorded as the result.
                        XFile.ForceDelete(outputFileName);
                        outputFileName = signedFile;
                    }
                    catch (Exception ex) {
                        throw new Exception($"Unable to sign consolidated file. {ex.Message}");
                    }
                }
                rm.OutputFileNameOrPath = outputFileName;
            }
            else {
                // Without an archive, the result points at the output directory itself.
                rm.OutputFileNameOrPath = outputDirectory;
            }
            // Target pruning and the verbose log run whether or not an archive was built.
            if (ItemModel.TargetDeleteFiles) {
                DeleteTargetFiles(outputDirectory, rm);
            }
            if (ItemModel.WriteVerboseLog)
                WriteVerboseLog(outputDirectory);
        }

        private string CompressEncryptSign(string outputFileName) {
            // Single-zip mode only queues the file. Otherwise the file is compressed (with the key
            // when Encrypt is set), or encrypted when a key is given and compression is off. It is
            // then optionally signed. Each step deletes its input file, so only the final output
            // remains.
            if (ItemModel.Compress && ItemModel.SingleZipFile) {
                if (filesToZip == null) {
                    filesToZip = new List<FileInfo>();
                }
                filesToZip.Add(new FileInfo(outputFileName));
            }
            else {
                if (ItemModel.Compress) {
                    var ek = ItemModel.Encrypt ? ItemModel.EncryptKey : null;
                    var cf = ZipUtil.Compress(outputFileName, ek);
                    XFile.ForceDelete(outputFileName);
                    outputFileName = cf;
                }
                else if (ItemModel.Encrypt && !string.IsNullOrEmpty(ItemModel.EncryptKey)) {
                    var ef = CryptographyHelper.Encrypt(outputFileName, ItemModel.EncryptKey);
                    XFile.ForceDelete(outputFileName);
                    outputFileName = ef;
                }

                if (ItemModel.Sign && !string.IsNullOrEmpty(ItemModel.SignCertificate)) {
                    try {
                        var signedFile = SignFileUtil.Sign(ItemModel.SignCertificate, ItemModel.SignCertificatePassword, outputFileName);
                        XFile.ForceDelete(outputFileName);
                        outputFileName = signedFile;
                    }
                    catch (Exception ex) {
                        // A signing failure propagates with the resource message prefixed, which
                        // ends the processing of this file.
                        throw new Exception(Resources.ERROR_SIGN_FILE + " " + ex.Message);
                    }
                }
            }

            return outputFileName;
        }

        private void DeleteTargetFiles(string path, FileConsolidationItemResultModel rm) {
            // Only files directly in the output directory are checked, because GetFiles does not
            // recurse. Files last written before the TargetMaxDays cutoff are counted only when
            // XFile.Delete reports success.
            DateTime targetDeleteFilesDT = ItemModel.TargetMaxDays.GetMinimumTicks();
            
            DirectoryInfo di = new DirectoryInfo(path);
            if (di.Exists) {
                foreach (FileInfo fileInfo in di.GetFiles()) {
                    if (fileInfo.LastWriteTime < targetDeleteFilesDT) {
                        long size = fileInfo.Length;
                        if (XFile.Delete(fileInfo.FullName)) {
                            ++rm.NumberOfTargetFilesDeleted;
                            if (size > 0L) {
                                rm.SizeOfTargetFilesDeleted += (ulong)size;
                            }
                        }
                    }
                }
            }
        }

        private void WriteVerboseLog(string path) {
            // The log holds host details (alias and description only when set), template, type,
            // time and path. These are followed by a two-column table of source and destination
            // pairs from targetFiles.
            var kvps = new Dictionary<string, object>();
            kvps.Add(Resources.HOST, Model.Host.Name);
            if (!string.IsNullOrEmpty(Model.Host.Alias)) kvps.Add(Resources.ALIAS, Model.Host.Alias);
            if (!string.IsNullOrEmpty(Model.Host.Description)) kvps.Add(Resources.HOST_DESCRIPTION, Model.Host.Description);
            kvps.Add(Resources.TEMPLATE, Model.Template.Name);
            kvps.Add(Resources.TYPE, Model.Template.TypeModel.DisplayType);
            kvps.Add(Resources.TIME, DateTime.Now.ToString());
            kvps.Add(Resources.PATH, path);
            var table = new AsciiTable(true) { ShowBoarders = true };
            table.AddColumn(Resources.SOURCE);
            table.AddColumn(Resources.DESTINATION);
            foreach (var row in targetFiles) {
                table.AddRow(row);
            }
            string vfn = Path.Combine(path, "verbose.log");
            // Any earlier verbose.log in the output directory is replaced, so it describes only
            // this run.
            if (File.Exists(vfn)) {
                File.Delete(vfn);
            }
            using StreamWriter sw = new StreamWriter(vfn, false, System.Text.Encoding.UTF8);
            sw.WriteLine(kvps.ToAscii());
            sw.WriteLine();
            sw.WriteLine(table.Generate());
        }
    }
}
