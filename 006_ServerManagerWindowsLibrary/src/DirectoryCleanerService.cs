/*
 * Deletes accepted files under each matched directory that are older than the item's
 * TargetMaxDays, or all of them when TargetMaxDays is the default, and tallies deleted and
 * remaining files. Execute sets the age cutoff, runs the base walk and adds one result per
 * directory, and the per-file Process override does the deleting.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformWindowsShared.IO;
using static XPlatformShared.Logger;

namespace ServerManagerWindowsLibrary
{
    public class DirectoryCleanerService : BaseDirectoryMonitorService<DirectoryCleanerModel, DirectoryCleanerItemModel, DirectoryCleanerResultModel, DirectoryCleanerItemResultModel>
    {
        public DirectoryCleanerService(object sender, HostModel h, DirectoryCleanerModel m, SResultModel lastSrm, IFileSystemService fsService, ISenderLogger l, CancellationTokenSource cts) : base(sender, h, m, lastSrm, fsService, l, cts) { }

        protected override DirectoryCleanerItemResultModel CreateItemResultModel(string mask, string directory)
        {
            return new DirectoryCleanerItemResultModel(mask, directory);
        }

        /// <summary>
        /// Cutoff computed once per Execute call and read by Process for every file in that walk.
        /// </summary>
        DateTime targetMinDT;

        /// <summary>
        /// Any exception from the walk, cancellation included, is stored on rm instead of
        /// propagating, so the base class's not-found handling around Execute never sees it. The
        /// result is added either way, and State and EndTime are set only on success.
        /// </summary>
        protected override async Task<int> Execute(string directory)
        {
            int count = 0;
            DirectoryCleanerItemResultModel rm = new DirectoryCleanerItemResultModel(ItemModel.Name, directory);
            try
            {
                targetMinDT = DateTimeExtensionsEx.GetMinimumTicks(ItemModel.TargetMaxDays);
                count = await Process(directory, string.Empty, rm);
                rm.State = ResultState.OK;
                rm.EndTime = DateTime.Now;
            }
            catch (Exception e)
            {
                rm.Exception = e;
            }
            ResultModel.Add(new SResultModel(rm));
            return count;
        }
        protected override Task<int> ProcessFiles(string directory, string depth, DirectoryCleanerItemResultModel rm)
        {
            // Counts every directory visited, the root included, before the base walk continues.
            rm.DirectoryCount++;
            return base.ProcessFiles(directory, depth, rm);
        }

        protected override async Task Process(FileSystemItemModel fi, string directory, string outputDirectory, DirectoryCleanerItemResultModel rm)
        {
            string fullName = directory + Host.Separator + fi.Name;
            ulong fileLength = fi.Size;

            // A default TargetMaxDays turns off the age check, so every accepted file is deleted.
            if (ItemModel.TargetMaxDays == default || fi.ModifiedTime < targetMinDT)
            {
                try
                {
                    await fsService.DeleteAsync(fullName);
                    if (XPlatformShared.Logger.Instance.LogDebug)
                    {
                        Log(Level.Verbose, Resources.OBJECT_DELETED.AppendKvp(Resources.FILE, fullName));
                    }
                    rm.NumberOfFilesDeleted++;
                    rm.SizeOfFilesDeleted += fileLength;
                    // Deleted files are not counted in FileCount or DirectorySize.
                    return;
                }
                catch (Exception ex)
                {
                    // A failed delete is logged, and the file falls through to be counted as
                    // remaining.
                    Log(Level.Critical, Resources.DELETE_ERROR.AppendKvps(new Dictionary<string, object> { { Resources.ERROR, ex.Message }, { Resources.FILE, fi.Name } }));
                }
            }
            rm.FileCount++;
            rm.DirectorySize += fileLength;
        }
        /// <summary>
        /// Nothing is left to do after a directory walk.
        /// </summary>
        protected override void FinalizeProcess(string directory, string outputDirectory, DirectoryCleanerItemResultModel rm)
        {
        }
    }
}
