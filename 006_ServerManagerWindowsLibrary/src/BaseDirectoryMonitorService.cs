/*
 * Runs a directory-based monitoring pass over each configured item model and collects one result
 * per item and path into a shared result collection. ExecuteAsync resolves each item's name to
 * matching directories, or failing that to matching files. Directories go to the subclass's
 * Execute, which usually walks them through Process and ProcessFiles, while single files go
 * straight to the per-file Process override. The current item model and its compiled include and
 * exclude regexes are instance state that IsTargetFile reads; they are set before an item is
 * handled and cleared afterwards, so one instance handles one item at a time. Missing paths and
 * failures become item results instead of ending the run.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.IO;
using XPlatformWindowsShared.IO;
using static XPlatformShared.Logger;

namespace ServerManagerWindowsLibrary
{
    public abstract class BaseDirectoryMonitorService<M, IM, RM, IRM> : BaseMonitorService<M>
         where M : DirectorySystemBaseModel<IM>
         where IM : DirectoryItemModel
         where RM : BaseListCollectionResultModel
         where IRM : BaseFileResultModel
    {
        /// <summary>
        /// Token source checked between items, directories and files; it is passed in, and Dispose
        /// leaves it alone.
        /// </summary>
        protected CancellationTokenSource cts;
        /// <summary>
        /// Nesting level of the ProcessFiles call in progress: 1 for the top directory, 2 for its
        /// subdirectories, and so on. It is instance state, so it tracks one traversal at a time.
        /// </summary>
        private int TreeDepth;
        /// <summary>
        /// Builds the per-item result for a mask and a path; used for processed files and for
        /// not-found and error entries.
        /// </summary>
        protected abstract IRM CreateItemResultModel(string mask, string path);
        /// <summary>
        /// Called by Process once every file under a directory has been handled.
        /// </summary>
        protected abstract void FinalizeProcess(string directory, string depth, IRM resultModel);

        public Regex RegExMasks { get; protected set; }
        public Regex RegExExclusionMasks { get; protected set; }

        /// <summary>
        /// Subclasses override this to handle one matched directory and return how many files they
        /// accepted; ExecuteAsync treats 0 as "no files found" when ThrowIfNoFilesFound is set.
        /// </summary>
        protected virtual Task<int> Execute(string directory)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Per-file hook for every file accepted by IsTargetFile, called from ProcessFiles and from
        /// the single-file path of ExecuteAsync, where depth is null.
        /// </summary>
        protected virtual Task Process(FileSystemItemModel fi, string directory, string depth, IRM resultModel)
        {
            throw new NotSupportedException();
        }

        public IM ItemModel { get; set; }
        public RM ResultModel { get; protected set; }
        /// <summary>
        /// When set, a directory or file list with no accepted files is recorded as a
        /// FileNotFoundException result.
        /// </summary>
        protected bool ThrowIfNoFilesFound { get; set; }
        /// <summary>
        /// When set, an item with neither include nor exclude masks is rejected with an error
        /// result.
        /// </summary>
        protected bool ThrowIfNoIncludeFiles { get; set; }


        /// <summary>
        /// Previous run's result, kept only when it is of type RM; otherwise null.
        /// </summary>
        protected RM LastResultModel { get; private set; }
        protected IFileSystemService fsService { get; private set; }

        protected BaseDirectoryMonitorService(object sender, HostModel h, M m, SResultModel lastSrm, IFileSystemService fsService, ISenderLogger l, CancellationTokenSource cts) : base(sender, h, m, l)
        {
            if (lastSrm?.ResultModel is RM rr)
            {
                LastResultModel = rr;
            }
            this.fsService = fsService;
            this.cts = cts;
        }
        /// <summary>
        /// The file-system service is disposed with this object, so it must not be used after this
        /// instance is disposed.
        /// </summary>
        public override void Dispose()
        {
            fsService?.Dispose();
            base.Dispose();
        }
        protected void ThrowIfCancellationRequested()
        {
            cts.Token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// The outer catch stores any exception for one item as that item's result and the loop
        /// moves on, so one bad item does not stop the others. A cancellation is caught the same
        /// way, and the next item's check throws again, so each remaining item gets a cancellation
        /// result.
        /// </summary>
        public override async Task<SResultModel> ExecuteAsync()
        {
            SResultModel srm = new SResultModel(typeModel.ResultType);
            ResultModel = (RM)srm.ResultModel;

            foreach (IM itemModel in typeModel.ItemModels)
            {
                try
                {
                    ThrowIfCancellationRequested();
                    if (ThrowIfNoIncludeFiles && itemModel.IncludeFiles.Count == 0 && itemModel.ExcludeFiles.Count == 0)
                    {
                        throw new Exception(Resources.TEMPLATE_DIRECTORY_MONITOR_NO_SEARCH_CRITIERA_SPECIFIED);
                    }

                    // Must be set before CreateRegEx and IsTargetFile, which read it.
                    ItemModel = itemModel;

                    List<string> directories = fsService.GetMatchingDirectories(itemModel.Name, itemModel.MonitorSubDirectories, itemModel.UsePreviousDay);
                    if (directories == null || directories.Count == 0)
                    {
                        // No directory matched, so the name is tried as a file pattern; if that
                        // also yields nothing, a directory-not-found result is recorded.
                        List<string> files = fsService.GetMatchingFiles(itemModel.Name, itemModel.UsePreviousDay);
                        if (files == null || files.Count == 0)
                        {
                            ProcessDirectoryNotFound(itemModel, ResultModel);
                            continue;
                        }
                        else
                        {
                            RegExMasks = CreateRegEx(ItemModel.IncludeFiles);
                            RegExExclusionMasks = CreateRegEx(ItemModel.ExcludeFiles);
                            try
                            {
                                int fileCount = 0;
                                foreach (string file in files)
                                {
                                    ThrowIfCancellationRequested();
                                    FileSystemItemModel fileSystemItemModel = fsService.GetFile(file);

                                    // Files matched by name still have to pass the include and
                                    // exclude masks.
                                    if (IsTargetFile(fileSystemItemModel.Name))
                                    {
                                        // Each accepted file gets its own result model, keyed by
                                        // the item name and the file path.
                                        var itemRM = CreateItemResultModel(itemModel.Name, file);
                                        await Process(fileSystemItemModel, new FileInfo(file).Directory.FullName, null, itemRM);
                                        fileCount++;
                                    }
                                }
                                if (ThrowIfNoFilesFound && fileCount == 0)
                                {
                                    string message = Resources.ERROR_FILE_NOT_FOUND;
                                    if (itemModel.IncludeFiles.Count > 0)
                                    {
                                        // This message names the item pattern, while the directory
                                        // path below lists the include masks.
                                        message = message.AppendKvp(Resources.NAME, itemModel.Name);
                                    }
                                    FileNotFoundException e = new FileNotFoundException(message);
                                    ProcessException(itemModel, ResultModel, itemModel.Name, e);
                                }
                            }
                            finally
                            {
                                // Clearing in finally keeps one item's masks from leaking into the
                                // next even when processing throws.
                                RegExMasks = null;
                                RegExExclusionMasks = null;
                            }
                            continue;
                        }
                    }

                    RegExMasks = CreateRegEx(ItemModel.IncludeFiles);
                    RegExExclusionMasks = CreateRegEx(ItemModel.ExcludeFiles);
                    try
                    {
                        foreach (string directory in directories)
                        {
                            ThrowIfCancellationRequested();
                            // A matched directory is checked against the exclusion list only when
                            // subdirectories are involved; its last path segment is compared by
                            // name.
                            if ((itemModel.MonitorSubDirectories || itemModel.Recurse))
                            {
                                DirectoryInfo di = new DirectoryInfo(directory);
                                if (itemModel.ExcludeSubDirectories.Contains(di.Name))
                                {
                                    continue;
                                }
                            }

                            try
                            {
                                // DirectoryNotFound and FileNotFound thrown by the subclass become
                                // not-found results for this directory. Any other exception
                                // reaches the item-level catch and ends the remaining directories
                                // of this item.
                                int count = await Execute(directory);
                                if (ThrowIfNoFilesFound && count == 0)
                                {
                                    string message = Resources.ERROR_FILE_NOT_FOUND;
                                    if (itemModel.IncludeFiles.Count > 0)
                                    {
                                        message = message.AppendKvp(Resources.NAME, string.Join(", ", itemModel.IncludeFiles.Items));
                                    }
                                    FileNotFoundException e = new FileNotFoundException(message);
                                    ProcessException(itemModel, ResultModel, directory, e);
                                }
                            }
                            catch (DirectoryNotFoundException)
                            {
                                ProcessDirectoryNotFound(itemModel, ResultModel, directory);
                            }
                            catch (FileNotFoundException)
                            {
                                ProcessDirectoryNotFound(itemModel, ResultModel, directory);
                            }
                        }
                    }
                    finally
                    {
                        RegExMasks = null;
                        RegExExclusionMasks = null;
                    }
                }
                catch (Exception e)
                {
                    ProcessException(itemModel, ResultModel, itemModel.Name, e);
                }
            }
            // Cleared so nothing reads a stale item after the run.
            ItemModel = null;

            // Called once, after every item has added its results.
            ResultModel.SetState();

            return srm;
        }

        /// <summary>
        /// Turns a mask list into one regex, or null when the list is null or empty. IsTargetFile
        /// reads the regex only when the list has entries, so the null is never used there.
        /// Date-time masks are expanded through CBPath.EscapePath with the current item's
        /// UsePreviousDay, so ItemModel must already be set.
        /// </summary>
        private Regex CreateRegEx(StringListModel model)
        {
            if (model != null && model.Count > 0)
            {
                List<string> stringList = new List<string>();
                foreach (string item in model.Items)
                {
                    if (CBPath.IsDateTimeMask(item))
                    {
                        stringList.Add(CBPath.EscapePath(item, ItemModel.UsePreviousDay));
                    }
                    else
                    {
                        stringList.Add(item);
                    }
                }
                return XPath.CreateRegEx(stringList);
            }
            return null;
        }
        /// <summary>
        /// Used when the item name matched nothing. The name is expanded for dates like the masks,
        /// mapped to a UNC path through Host and reported as the missing directory.
        /// </summary>
        private void ProcessDirectoryNotFound(IM itemModel, RM typeResult)
        {
            bool usePreviousDay = false;
            if (itemModel is IUsePreviousDayModel m)
            {
                usePreviousDay = m.UsePreviousDay;
            }
            string directory = CBPath.EscapePath(itemModel.Name, usePreviousDay);
            directory = Host.GetUncPathFromGenericPath(directory);
            ProcessDirectoryNotFound(itemModel, typeResult, directory);
        }
        /// <summary>
        /// With IgnoreFileSystemNotFoundErrors set, any stored entry for this name and directory is
        /// removed and only a verbose log line remains, so the path drops out of the results.
        /// Otherwise the stored entry is removed and an error result is added in its place.
        /// </summary>
        private void ProcessDirectoryNotFound(IM itemModel, RM typeResult, string directory)
        {
            var itemRM = CreateItemResultModel(itemModel.Name, directory);
            itemRM.Exception = new FileNotFoundException(Resources.ERROR_DIRECTORY_NOT_FOUND, directory);

            if (typeModel.IgnoreFileSystemNotFoundErrors)
            {
                itemRM.State = ResultState.Ignore;
                typeResult.Remove(itemModel.Name, directory);
                Log(Level.Verbose, itemRM.Exception.Message, directory);
            }
            else
            {
                typeResult.Remove(itemModel.Name, directory);
                typeResult.Add(new SResultModel(itemRM));
            }
        }

        /// <summary>
        /// Stores ex as the result for this name and path, removing any entry stored under them
        /// first.
        /// </summary>
        private void ProcessException(IM itemModel, RM typeResult, string directory, Exception ex)
        {
            var itemRM = CreateItemResultModel(itemModel.Name, directory);
            itemRM.Exception = ex;
            typeResult.Remove(itemModel.Name, directory);
            typeResult.Add(new SResultModel(itemRM));
        }
        /// <summary>
        /// True when the name passes both lists: an empty include list accepts every name and an
        /// empty exclude list rejects none. Example: if both masks match "app.log" the result is
        /// false; with no exclude masks it is true.
        /// </summary>
        private bool IsTargetFile(string fileName)
        {
            if (ItemModel.IncludeFiles == null || ItemModel.IncludeFiles.Count == 0 || RegExMasks.IsMatch(fileName))
            {
                if (ItemModel.ExcludeFiles == null || ItemModel.ExcludeFiles.Count == 0 || !RegExExclusionMasks.IsMatch(fileName))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Walks the tree through ProcessFiles and then lets the subclass finish through
        /// FinalizeProcess; FinalizeProcess is skipped if the walk throws.
        /// </summary>
        protected async Task<int> Process(string directory, string depth, IRM itemRM)
        {
            int count = await ProcessFiles(directory, depth, itemRM);
            FinalizeProcess(directory, depth, itemRM);
            return count;
        }
        /// <summary>
        /// Depth-first: when Recurse is set, every subdirectory is handled before the files of the
        /// current directory. The returned count sums accepted files across the whole subtree.
        /// </summary>
        protected virtual async Task<int> ProcessFiles(string directory, string depth, IRM rm)
        {
            TreeDepth++;
            int count = 0;
            try
            {
                if (ItemModel.Recurse)
                {
                    // The second argument is true only for the outermost call, when TreeDepth is
                    // 1.
                    List<FileSystemItemModel> directoryList = new List<FileSystemItemModel>(fsService.GetDirectoryList(directory, TreeDepth == 1));

                    foreach (FileSystemItemModel fi in directoryList)
                    {
                        // These entries point back to the same or the parent directory and would
                        // never end the recursion.
                        if (fi.Name == "." || fi.Name == "..")
                        {
                            continue;
                        }

                        ThrowIfCancellationRequested();

                        string fullName = directory + Host.Separator + fi.Name;
                        if (ItemModel.ExcludeSubDirectories.Contains(fi.Name))
                        {
                            Log(Level.Verbose, Resources.TEMPLATE_DIRECTORY_MONITOR_EXCLUDING_SUB_DIRECTORY.AppendKvp(Resources.DIRECTORY, fullName));
                            continue;
                        }

                        // A separator is added only when depth does not already end with one.
                        // Example with "\" as separator: depth "" and folder "a" give "\a", then
                        // "\a" and "b" give "\a\b".
                        string separator = depth.EndsWith(Host.Separator) ? null : Host.Separator;
                        try
                        {
                            count += await ProcessFiles(fullName, depth + separator + fi.Name, rm);
                        }
                        catch (DirectoryNotFoundException)
                        {
                            Log(Level.Debug, Resources.ERROR_DIRECTORY_NOT_FOUND.AppendKvps(new Dictionary<string, object> { { Resources.PATH, directory } }));
                        }
                        catch (UnauthorizedAccessException)
                        {
                            Log(Level.Debug, Resources.ERROR_ACCESS_DENIED.AppendKvps(new Dictionary<string, object> { { Resources.PATH, directory } }));
                        }
                    }
                }

                List<FileSystemItemModel> fileList = new List<FileSystemItemModel>(fsService.GetFileList(directory));
                foreach (FileSystemItemModel fi in fileList)
                {
                    ThrowIfCancellationRequested();
                    if (IsTargetFile(fi.Name))
                    {
                        await Process(fi, directory, depth, rm);
                        count++;
                    }
                }
            }
            finally
            {
                // Decrementing in finally keeps the depth counter balanced when the walk throws or
                // is cancelled.
                TreeDepth--;
            }
            return count;
        }

        /// <summary>
        /// Prefixes the message with the directory, as in "C:\data - message".
        /// </summary>
        protected void Log(Level level, string message, string directory)
        {
            Log(level, directory + " - " + message);
        }
        protected void Log(Level level, string message, NameItemModel itemModel)
        {
            Log(level, string.Format("{0} - {1}", itemModel, message));
        }

        /// <summary>
        /// Set by GetDirectories when an item matched no directory.
        /// </summary>
        public bool IsRealTimeDirty { get; set; }
        /// <summary>
        /// Lazy counterpart to the directory part of ExecuteAsync. It yields each matched,
        /// non-excluded directory while ItemModel and that item's masks stay set, so the caller can
        /// test files in it before asking for the next. Items with no directory produce a not-found
        /// result and set IsRealTimeDirty, and nothing runs until enumeration starts.
        /// </summary>
        public IEnumerable<string> GetDirectories()
        {
            foreach (var itemModel in typeModel.ItemModels)
            {
                ThrowIfCancellationRequested();
                ItemModel = itemModel;
                List<string> directories = fsService.GetMatchingDirectories(itemModel.Name, itemModel.MonitorSubDirectories, itemModel.UsePreviousDay);
                if (directories == null || directories.Count == 0)
                {
                    IsRealTimeDirty = true;
                    ProcessDirectoryNotFound(itemModel, ResultModel);
                    continue;
                }
                RegExMasks = CreateRegEx(ItemModel.IncludeFiles);
                RegExExclusionMasks = CreateRegEx(ItemModel.ExcludeFiles);
                try
                {
                    foreach (string directory in directories)
                    {
                        ThrowIfCancellationRequested();
                        if ((itemModel.MonitorSubDirectories || itemModel.Recurse))
                        {
                            DirectoryInfo di = new DirectoryInfo(directory);
                            if (itemModel.ExcludeSubDirectories.Contains(di.Name))
                            {
                                continue;
                            }
                        }
                        yield return directory;
                    }
                }
                finally
                {
                    // This finally also runs when the caller stops enumerating early and disposes
                    // the enumerator, so the masks are cleared either way.
                    RegExMasks = null;
                    RegExExclusionMasks = null;
                }
                // Unlike the masks, ItemModel is cleared only once an item's directories have been
                // fully enumerated.
                ItemModel = null;
            }
        }

        /// <summary>
        /// Takes the item and compiled masks as arguments instead of reading instance state, and
        /// tests fileName as a full path.
        /// </summary>
        public bool IsTargetFile(IM itemModel, string directory, Regex regExMasks, Regex regExExclusionMasks, string fileName)
        {
            foreach (string exclude in itemModel.ExcludeSubDirectories.Items)
            {
                if (fileName.StartsWith(directory))
                {
                    // Rejects files inside an excluded folder directly under directory. Example:
                    // with directory "C:\logs" and exclude "old", "C:\logs\old\a.txt" leaves
                    // "\old\a.txt", which starts with "\old\", so the result is false;
                    // "C:\logs\x\old\a.txt" is not rejected here.
                    if (fileName.Substring(directory.Length, fileName.Length - directory.Length).StartsWith("\\" + exclude + "\\"))
                    {
                        return false;
                    }
                }
            }
            // Same include and exclude rule as the private overload, applied to the full path
            // instead of a bare name.
            if (itemModel.IncludeFiles == null || itemModel.IncludeFiles.Count == 0 || regExMasks.IsMatch(fileName))
            {
                if (itemModel.ExcludeFiles == null || itemModel.ExcludeFiles.Count == 0 || !regExExclusionMasks.IsMatch(fileName))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
