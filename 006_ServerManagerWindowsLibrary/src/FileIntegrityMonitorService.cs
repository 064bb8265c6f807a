/*
 * Checks each file found by the base directory monitor against a stored baseline of its attributes
 * and reports any drift. CreateItemResultModel takes the baseline from the previous run's result
 * for the same mask and path, or starts an empty one. On the first run each enabled check records
 * its value as the baseline, and later runs compare the current value with it. Host.IsUnix chooses
 * between checks built on System.IO.FileInfo and a smaller set built on the FileSystemItemModel
 * values. Each mismatch adds a localized message, any message makes the item a WARNING, and the
 * item result is appended to ResultModel in a finally block even when a check throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    public class FileIntegrityMonitorService : BaseDirectoryMonitorService<FileIntegrityMonitorModel, FileIntegrityMonitorItemModel, FileIntegrityMonitorResultModel, FileIntegrityMonitorItemResultModel>
    {
        public FileIntegrityMonitorService(object sender, HostModel h, FileIntegrityMonitorModel m, SResultModel lastSrm, IFileSystemService fsService, ISenderLogger l, CancellationTokenSource cts)
                    : base(sender, h, m, lastSrm, fsService, l, cts)
        {
            // The base class reads this flag, and every instance of this monitor sets it to true.
            ThrowIfNoFilesFound = true;
        }

        /// <summary>
        /// If the previous result holds an entry for this mask and path, and that entry is a
        /// FileIntegrityMonitorItemResultModel, GetBaseLineResultModel supplies a model that
        /// carries its baseline values. Otherwise a new model starts with unset baselines, so the
        /// next checks capture the current values as the baseline.
        /// </summary>
        protected override FileIntegrityMonitorItemResultModel CreateItemResultModel(string mask, string directory)
        {
            FileIntegrityMonitorItemResultModel subResultModel = null;

            var lastResultModel = LastResultModel;
            if (lastResultModel != null)
            {
                var lastSrm = lastResultModel.Get(mask, directory);
                if (lastSrm != null && lastSrm.ResultModel is FileIntegrityMonitorItemResultModel lastSubReultModel)
                {
                    subResultModel = lastSubReultModel.GetBaseLineResultModel();
                }
            }

            if (subResultModel == null)
            {
                subResultModel = new FileIntegrityMonitorItemResultModel(mask, directory);
            }

            return subResultModel;
        }

        /// <summary>
        /// Hands the directory to the base Process overload with an empty depth and no item result.
        /// Per-file result models are created later, in the file-level Process.
        /// </summary>
        protected override Task<int> Execute(string directory)
        {
            return Process(directory, string.Empty, (FileIntegrityMonitorItemResultModel) null);
        }

        /// <summary>
        /// Unix hosts use the values already in the FileSystemItemModel. Other hosts read a
        /// FileInfo built from the directory, the host separator and the item name.
        /// </summary>
        protected async override Task Process(FileSystemItemModel fsItemModel, string directory, string depth, FileIntegrityMonitorItemResultModel rm)
        {
            if (Host.IsUnix)
            {
                await ProcessUnix(fsItemModel, directory, depth, rm);
            }
            else
            {
                var fi = new System.IO.FileInfo(directory + Host.Separator + fsItemModel.Name);
                await Process(fi, directory, depth, rm);
            }
        }

        async Task Process(FileInfo fi, string directory, string depth, FileIntegrityMonitorItemResultModel rm)
        {
            // The rm argument is replaced here by a baseline-aware model keyed by the item's mask
            // name and the file's full path.
            rm = CreateItemResultModel(ItemModel.Name, fi.FullName);

            var errors = new List<string>();
            try
            {
                // One timestamp serves both fields. BaselineAt is written only on the first run,
                // and CurrentAt is written on every run.
                var now = DateTime.Now;
                if (!rm.BaselineAt.HasValue)
                {
                    rm.BaselineAt = now;
                }
                rm.CurrentAt = now;

                // Every check below follows the same pattern: capture the baseline only while it
                // is unset, store the current value, then compare the two. For example, a baseline
                // CreationTime of 10:00 and a current one of 10:05 add the CREATED message.
                if (ItemModel.Created)
                {
                    if (!rm.BaselineCreated.HasValue)
                    {
                        rm.BaselineCreated = fi.CreationTime;
                    }
                    rm.Created = fi.CreationTime;
                    if (rm.BaselineCreated != rm.Created)
                    {
                        errors.Add(Resources.TEMPLATE_FILE_INTEGRITY_CREATED ?? "");
                    }
                }

                if (ItemModel.Modified)
                {
                    if (!rm.BaselineModified.HasValue)
                    {
                        rm.BaselineModified = fi.LastWriteTime;
                    }
                    rm.Modified = fi.LastWriteTime;
                    if (rm.BaselineModified != rm.Modified)
                    {
                        errors.Add(Resources.TEMPLATE_FILE_INTEGRITY_MODIFIED ?? "");
                    }
                }

                if (ItemModel.Accessed)
                {
                    if (!rm.BaselineAccessed.HasValue)
                    {
                        rm.BaselineAccessed = fi.LastAccessTime;
                    }
                    rm.Accessed = fi.LastAccessTime;
                    if (rm.BaselineAccessed != rm.Accessed)
                    {
                        errors.Add(Resources.TEMPLATE_FILE_INTEGRITY_ACCESSED ?? "");
                    }
                }

                if (ItemModel.ReadOnly)
                {
                    if (!rm.BaselineReadOnly.HasValue)
                    {
                        rm.BaselineReadOnly = fi.IsReadOnly;
                    }
                    rm.ReadOnly = fi.IsReadOnly;
                    if (rm.BaselineReadOnly != rm.ReadOnly)
                    {
                        errors.Add(Resources.TEMPLATE_FILE_INTEGRITY_READONLY ?? "");
                    }
                }

                if (ItemModel.Hidden)
                {
                    if (!rm.BaselineHidden.HasValue)
                    {
                        // Hidden is read from the attribute flags, because FileInfo has no direct
                        // property for it.
                        rm.BaselineHidden = fi.Attributes.HasFlag(System.IO.FileAttributes.Hidden);
                    }
                    rm.Hidden = fi.Attributes.HasFlag(System.IO.FileAttributes.Hidden);
                    if (rm.BaselineHidden != rm.Hidden)
                    {
                        errors.Add(Resources.TEMPLATE_FILE_INTEGRITY_HIDDEN ?? "");
                    }
                }

                if (ItemModel.Size)
                {
                    if (!rm.BaselineSize.HasValue)
                    {
                        rm.BaselineSize = fi.GetLength();
                    }
                    rm.Size = fi.GetLength();
                    if (rm.BaselineSize != rm.Size)
                    {
                        errors.Add(Resources.TEMPLATE_FILE_INTEGRITY_SIZE ?? "");
                    }
                }


                // rm.Contents stores whether the contents match, not the bytes. The baseline bytes
                // are read once and kept in the model, and each run compares them with the bytes
                // that fsService downloads.
                if (ItemModel.Contents)
                {
                    if (rm.BaselineContents == null)
                    {
                        rm.BaselineContents = File.ReadAllBytes(fi.FullName);
                    }

                    rm.Contents = rm.BaselineContents.IsEquivalent(await fsService.DownloadFile(fi.FullName));
                    if (!rm.Contents.Value)
                    {
                        errors.Add(Resources.TEMPLATE_FILE_INTEGRITY_CONTENTS ?? "");
                    }
                }

                if (ItemModel.ContentsHash)
                {
                    if (rm.BaselineContentsHash == null)
                    {
                        // On the first run both hashes get the same value, so the comparison below
                        // passes until the file changes.
                        rm.ContentsHash = rm.BaselineContentsHash = await fsService.ComputeFileHash(fi.FullName);
                    }
                    else
                    {
                        rm.ContentsHash = await fsService.ComputeFileHash(fi.FullName);
                    }

                    if (!rm.BaselineContentsHash.IsEquivalent(rm.ContentsHash))
                    {
                        errors.Add(Resources.CONTENTS_HASH ?? "");
                    }
                }

                if (ItemModel.Permissions)
                {
                    if (rm.BaselineAccessPermissions == null)
                    {
                        // Permission entries are compared with SequenceEqual, so both the order
                        // and the values of the list must match the baseline.
                        rm.AccessPermissions = rm.BaselineAccessPermissions = GetPermissions(fi);
                    }
                    else
                    {
                        rm.AccessPermissions = GetPermissions(fi);
                    }

                    if (!rm.BaselineAccessPermissions.SequenceEqual(rm.AccessPermissions))
                    {
                        errors.Add(Resources.TEMPLATE_FILE_INTEGRITY_PERMISSIONS ?? "");
                    }
                }


                // All messages are joined into one exception. For example, a changed size and a
                // changed write time give two entries in one row. The return skips setting
                // EndTime, but the finally block still records the result.
                if (errors.Count > 0)
                {
                    rm.Exception = new Exception(errors.ToRow());
                    rm.State = ResultState.WARNING;
                    return;
                }

                rm.State = ResultState.OK;
                rm.EndTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                // A thrown check keeps the exception on the model. State is not changed here.
                rm.Exception = ex;
            }
            finally
            {
                // This runs on every path (OK, warning or exception), so each processed file adds
                // exactly one result.
                ResultModel.Add(new SResultModel(rm));
            }
        }

        /// <summary>
        /// Uses only the modified time, access time and size carried by the FileSystemItemModel,
        /// plus contents and hash from fsService. The Created, ReadOnly, Hidden and Permissions
        /// flags are not evaluated on this path.
        /// </summary>
        async Task ProcessUnix(FileSystemItemModel fi, string directory, string depth, FileIntegrityMonitorItemResultModel rm)
        {
            var fullName = directory + Host.Separator + fi.Name;
            rm = CreateItemResultModel(ItemModel.Name, fullName);

            var errors = new List<string>();
            try
            {
                var now = DateTime.Now;
                if (!rm.BaselineAt.HasValue)
                {
                    rm.BaselineAt = now;
                }
                rm.CurrentAt = now;

                if (ItemModel.Modified)
                {
                    if (!rm.BaselineModified.HasValue)
                    {
                        rm.BaselineModified = fi.ModifiedTime;
                    }
                    rm.Modified = fi.ModifiedTime;
                    if (rm.BaselineModified != rm.Modified)
                    {
                        errors.Add(Resources.TEMPLATE_FILE_INTEGRITY_MODIFIED ?? "");
                    }
                }

                if (ItemModel.Accessed)
                {
                    if (!rm.BaselineAccessed.HasValue)
                    {
                        rm.BaselineAccessed = fi.LastAccessTime;
                    }
                    rm.Accessed = fi.LastAccessTime;
                    if (rm.BaselineAccessed != rm.Accessed)
                    {
                        errors.Add(Resources.TEMPLATE_FILE_INTEGRITY_ACCESSED ?? "");
                    }
                }

                if (ItemModel.Size)
                {
                    if (!rm.BaselineSize.HasValue)
                    {
                        rm.BaselineSize = fi.Size;
                    }
                    rm.Size = fi.Size;
                    if (rm.BaselineSize != rm.Size)
                    {
                        errors.Add(Resources.TEMPLATE_FILE_INTEGRITY_SIZE ?? "");
                    }
                }

                // The first run only stores the downloaded bytes as the baseline. Later runs
                // compare against them without setting rm.Contents.
                if (ItemModel.Contents)
                {
                    if (rm.BaselineContents == null)
                    {
                        rm.BaselineContents = await fsService.DownloadFile(fullName);
                    }
                    else
                    {
                        if (!rm.BaselineContents.IsEquivalent(await fsService.DownloadFile(fullName)))
                        {
                            errors.Add(Resources.TEMPLATE_FILE_INTEGRITY_CONTENTS ?? "");
                        }
                    }
                }

                if (ItemModel.ContentsHash)
                {
                    if (rm.BaselineContentsHash == null)
                    {
                        rm.ContentsHash = rm.BaselineContentsHash = await fsService.ComputeFileHash(fullName);
                    }
                    else
                    {
                        rm.ContentsHash = await fsService.ComputeFileHash(fullName);
                    }

                    if (!rm.BaselineContentsHash.IsEquivalent(rm.ContentsHash))
                    {
                        // On this path rm.Contents is set to true when the hash differs from the
                        // baseline.
                        rm.Contents = true;

                        errors.Add(Resources.CONTENTS_HASH ?? "");
                    }
                }


                if (errors.Count > 0)
                {
                    rm.Exception = new Exception(errors.ToRow());
                    rm.State = ResultState.WARNING;
                    return;
                }

                // Success sets Message here rather than State.
                rm.Message = Resources.OK;
                rm.EndTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                rm.Exception = ex;
            }
            finally
            {
                ResultModel.Add(new SResultModel(rm));
            }
        }

        protected override void FinalizeProcess(string directory, string depth, FileIntegrityMonitorItemResultModel resultModel)
        {
            // none
        }

        /// <summary>
        /// Each call builds a new PermissionsService for the host, with null as its second
        /// argument, runs it on the file and returns its items list.
        /// </summary>
        List<AccessPermissionsReportItemModel> GetPermissions(System.IO.FileInfo fi)
        {
            var ps = new PermissionsService(Host, null, ManagementScope, Logger, cts);
            ps.Execute(Host, fi);
            return ps.items;
        }
    }
}
