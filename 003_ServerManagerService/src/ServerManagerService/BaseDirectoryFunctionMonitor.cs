/*
 * Base for monitors that walk directories or file patterns on a host and build one result per
 * monitored item. ExecuteFunctionEx goes through each configured item model. It resolves the
 * item's name to matching directories, or failing that to matching files. It filters file names
 * through include and exclude masks and hands each accepted file to the subclass. Not-found and
 * other errors become per-item result entries. The instance fields fsService, ItemModel,
 * ResultModel and the two mask regexes are shared state that is set per item and cleared
 * afterwards, so the enumeration methods must not run interleaved on one instance.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ServerManagerLibrary;
using System.IO;
using XPlatformWindowsShared.IO;
using XPlatformShared;
using XPlatformWindowsShared;
using System.Threading.Tasks;
using ServerManagerWindowsLibrary;
using Renci.SshNet.Common;

namespace ServerManagerService
{
    public abstract class BaseDirectoryFunctionMonitor<M, IM, RM, IRM> : BaseFunctionMonitor
    where M : DirectorySystemBaseModel<IM>
    where IM : DirectoryItemModel
    where RM : BaseListCollectionResultModel
    where IRM : BaseFileResultModel
    {
        /// <summary>
        /// Same object as State, cast once here; the constructor throws InvalidCastException if
        /// State is a different type.
        /// </summary>
        protected BaseCollectionMonitorStateDat typeState;
        protected M typeModel;
        /// <summary>
        /// Built from the current item's IncludeFiles and reset to null after each item, so file
        /// filtering never sees a previous item's masks.
        /// </summary>
        protected Regex RegExMasks;
        protected Regex RegExExclusionMasks;
        protected FileSystemService fsService;
        protected IM ItemModel;
        protected RM ResultModel;
        /// <summary>
        /// Set to true by GetDirectories when an item resolves to no directory.
        /// </summary>
        protected bool IsRealTimeDirty;
        /// <summary>
        /// When set, a directory or file pattern that yields zero accepted files is recorded as a
        /// FileNotFoundException result instead of passing silently.
        /// </summary>
        protected bool ThrowIfNoFilesFound { get; set; }
        /// <summary>
        /// When set, an item with neither include nor exclude masks is rejected with an exception
        /// that is recorded as that item's result.
        /// </summary>
        protected bool ThrowIfNoIncludeFiles { get; set; }
        /// <summary>
        /// Recursion counter for ProcessFiles; it equals 1 while the top directory of a walk is
        /// being listed.
        /// </summary>
        private int TreeDepth;

        /// <summary>
        /// Creates the per-file or per-directory result entry, keyed by the item name and a path;
        /// it is also used for not-found and error entries.
        /// </summary>
        protected abstract IRM CreateItemResultModel(string mask, string path);

        /// <summary>
        /// Called by Process(directory, depth, itemRM) once the whole subtree has been walked.
        /// </summary>
        protected abstract void FinalizeProcess(string directory, string depth, IRM resultModel);

        /// <summary>
        /// Handles one matched directory and returns how many files were accepted; a return of 0
        /// triggers the ThrowIfNoFilesFound check. Subclasses must override it to use the directory
        /// path.
        /// </summary>
        protected virtual Task<int> Execute(string directory)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Handles one accepted file; it is called from the file-pattern branch with a null depth
        /// and from ProcessFiles with the current depth.
        /// </summary>
        protected virtual Task Process(FileSystemItemModel fi, string directory, string depth, IRM resultModel)
        {
            throw new NotImplementedException();
        }

        public BaseDirectoryFunctionMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, XPlatformShared.ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            // The cast from template.TypeModel throws if the template's model does not match M.
            typeState = (BaseCollectionMonitorStateDat)State;
            typeModel = (M)template.TypeModel;
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            // Only the non-collection case is run here; a collection item results in
            // NotImplementedException.
            if (collectionItem == null)
            {
                return await ExecuteFunctionEx(); // Single monitor is run on collection level only.
            }
            else
                throw new NotImplementedException();
        }
        /// <summary>
        /// Lazy iterator. Nothing runs until enumeration starts, and fsService is disposed when
        /// enumeration finishes or the enumerator is disposed. While a directory is being yielded,
        /// ItemModel and both mask regexes describe its item, so the caller can filter files with
        /// IsTargetFile during that step. Missing directories are reported into whatever
        /// ResultModel currently holds.
        /// </summary>
        public IEnumerable<string> GetDirectories()
        {
            using (fsService = new FileSystemService(Host, cts))
            {
                foreach (IM itemModel in typeModel.ItemModels)
                {
                    ThrowIfCancellationRequested();
                    ItemModel = itemModel;
                    List<string> directories = fsService.GetMatchingDirectories(itemModel.Name, itemModel.MonitorSubDirectories, itemModel.UsePreviousDay);
                    if (directories == null || directories.Count == 0)
                    {
                        IsRealTimeDirty = true;
                        ProcessDirectoryNotFound(itemModel, ResultModel);
                    }
                    else
                    {
                        // CreateRegEx reads ItemModel.UsePreviousDay, so ItemModel must already be
                        // assigned here.
                        RegExMasks = CreateRegEx(ItemModel.IncludeFiles);
                        RegExExclusionMasks = CreateRegEx(ItemModel.ExcludeFiles);
                        try
                        {
                            foreach (string dir in directories)
                            {
                                ThrowIfCancellationRequested();
                                // Excluded subdirectory names are compared with the final path
                                // segment only, and only when subdirectories or recursion are
                                // enabled.
                                if ((itemModel.MonitorSubDirectories || itemModel.Recurse))
                                {
                                    DirectoryInfo di = new DirectoryInfo(dir);

                                    if (itemModel.ExcludeSubDirectories.Contains(di.Name))
                                    {
                                        continue;
                                    }
                                }
                                yield return dir;
                            }
                        }
                        finally
                        {
                            // The finally also runs if the caller stops enumerating early and
                            // disposes the enumerator.
                            RegExMasks = null;
                            RegExExclusionMasks = null;
                        }
                    }
                    ItemModel = null;
                }
            }
        }
        /// <summary>
        /// Builds the whole result. Each item is resolved first as directories, and if none match,
        /// as a file pattern. Any exception escaping an item is stored as that item's result, so
        /// one bad item does not stop the others.
        /// </summary>
        private async Task<SResultModel> ExecuteFunctionEx()
        {
            SResultModel result = new SResultModel(ResultType);

            // Kept in a field so the not-found and exception helpers can add to and remove from
            // the same result.
            ResultModel = (RM)result.ResultModel;

            using (fsService = new FileSystemService(Host, cts))
            {
                foreach (IM itemModel in typeModel.ItemModels)
                {
                    ThrowIfCancellationRequested();
                    try
                    {
                        if (ThrowIfNoIncludeFiles)
                        {
                            // Both lists must be empty for this to fire; an item with only
                            // exclusions is accepted.
                            if (itemModel.IncludeFiles.Count == 0 && itemModel.ExcludeFiles.Count == 0)
                            {
                                throw new Exception(Resources.TEMPLATE_DIRECTORY_MONITOR_NO_SEARCH_CRITIERA_SPECIFIED);
                            }
                        }
                        // Assigned before CreateRegEx and IsTargetFile, which both read ItemModel.
                        ItemModel = itemModel;
                        List<string> directories = fsService.GetMatchingDirectories(itemModel.Name, itemModel.MonitorSubDirectories, itemModel.UsePreviousDay);
                        if (directories == null || directories.Count == 0)
                        {
                            // Fallback when the name matches no directory: the name is then tried
                            // as a file pattern, and not-found is reported only if this is empty
                            // too.
                            List<string> files = fsService.GetMatchingFiles(itemModel.Name, itemModel.UsePreviousDay);
                            if (files == null || files.Count == 0)
                            {
                                ProcessDirectoryNotFound(itemModel, ResultModel);
                                continue;
                            }
                            RegExMasks = CreateRegEx(ItemModel.IncludeFiles);
                            RegExExclusionMasks = CreateRegEx(ItemModel.ExcludeFiles);
                            int fileCount = 0;
                            try
                            {
                                foreach (string fileName in files)
                                {
                                    ThrowIfCancellationRequested();
                                    FileSystemItemModel fi = fsService.GetFile(fileName);
                                    if (IsTargetFile(fi.Name) == false)
                                    {
                                        continue;
                                    }
                                    IRM itemRM = CreateItemResultModel(itemModel.Name, fileName);
                                    // The file's own parent directory stands in for the scan
                                    // directory, and depth is null because there is no tree walk
                                    // here.
                                    await Process(fi, new FileInfo(fileName).Directory.FullName, null, itemRM);
                                    fileCount++;
                                }
                            }
                            finally
                            {
                                RegExMasks = null;
                                RegExExclusionMasks = null;
                            }
                            // Reports a not-found result, without throwing, when files matched the
                            // pattern but none passed the masks.
                            if (ThrowIfNoFilesFound)
                            {
                                if (fileCount == 0)
                                {
                                    string message = Resources.ERROR_FILE_NOT_FOUND;
                                    if (itemModel.IncludeFiles.Count > 0)
                                    {
                                        // Here the item name (the file pattern) is appended,
                                        // unlike the directory branch, which lists the include
                                        // masks.
                                        message = message.AppendKvp(Resources.NAME, itemModel.Name);
                                    }
                                    FileNotFoundException fnfe = new FileNotFoundException(message);
                                    ProcessException(itemModel, ResultModel, itemModel.Name, fnfe);
                                }
                            }

                            // Skips the directory branch below, since this item was handled as
                            // files.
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
                                try
                                {
                                    // Not-found exceptions from one directory are turned into a
                                    // not-found entry for that directory, and the loop moves on to
                                    // the next directory.
                                    int nFiles = await Execute(directory);
                                    if (ThrowIfNoFilesFound)
                                    {
                                        if (nFiles == 0)
                                        {
                                            string message = Resources.ERROR_FILE_NOT_FOUND;
                                            if (itemModel.IncludeFiles.Count > 0)
                                            {
                                                message = message.AppendKvp(Resources.NAME, string.Join(", ", itemModel.IncludeFiles.Items));
                                            }
                                            FileNotFoundException fnfe = new FileNotFoundException(message);
                                            // The key is the directory, so any entries already
                                            // added for it are replaced by this error.
                                            ProcessException(itemModel, ResultModel, directory, fnfe);
                                        }
                                    }
                                }
                                catch (DirectoryNotFoundException) { ProcessDirectoryNotFound(itemModel, ResultModel, directory); }
                                catch (FileNotFoundException) { ProcessDirectoryNotFound(itemModel, ResultModel, directory); }
                                catch (SftpPathNotFoundException) { ProcessDirectoryNotFound(itemModel, ResultModel, directory); }
                            }
                        }
                        finally
                        {
                            RegExMasks = null;
                            RegExExclusionMasks = null;
                        }
                    }
                    catch (Exception e) { ProcessException(itemModel, ResultModel, itemModel.Name, e); }
                }
            }
            // Reset after all items so later calls do not filter with a stale item.
            ItemModel = null;
            // SetState derives the overall state from the entries that were collected. The display
            // message is then logged at Warning level.
            ResultModel.SetState();
            Log(Level.Warning, ResultModel.DisplayMessage);
            return result;
        }

        /// <summary>
        /// Returns null for a null or empty list, so callers must check the list's count before
        /// using the regex. Date-time masks are expanded first, using the current ItemModel's
        /// UsePreviousDay.
        /// </summary>
        Regex CreateRegEx(StringListModel model)
        {
            if (model == null || model.Count <= 0)
            {
                return null;
            }
            List<string> list = new List<string>();
            foreach (string item in model.Items)
            {
                if (CBPath.IsDateTimeMask(item))
                {
                    list.Add(CBPath.EscapePath(item, ItemModel.UsePreviousDay));
                }
                else
                {
                    list.Add(item);
                }
            }
            return XPath.CreateRegEx(list);
        }

        /// <summary>
        /// Builds the path reported for an item whose name resolved to nothing. Date masks in the
        /// name are escaped, honouring UsePreviousDay only if the item implements
        /// IUsePreviousDayModel, and the result is converted to the host's UNC form.
        /// </summary>
        void ProcessDirectoryNotFound(IM itemModel, RM typeResult)
        {
            bool usePreviousDay = false;
            IUsePreviousDayModel iUsePreviousDay = itemModel as IUsePreviousDayModel;
            if (iUsePreviousDay != null)
            {
                usePreviousDay = iUsePreviousDay.UsePreviousDay;
            }
            string directory = CBPath.EscapePath(itemModel.Name, usePreviousDay);
            directory = Host.GetUncPathFromGenericPath(directory);
            ProcessDirectoryNotFound(itemModel, typeResult, directory);
        }

        /// <summary>
        /// Both branches first remove the entries already stored under this name and directory.
        /// With IgnoreFileSystemNotFoundErrors set, the entry is only logged at Info and never
        /// added, so the missing path does not appear in the result.
        /// </summary>
        void ProcessDirectoryNotFound(IM itemModel, RM typeResult, string directory)
        {
            IRM r = CreateItemResultModel(itemModel.Name, directory);
            r.Exception = new FileNotFoundException(Resources.ERROR_DIRECTORY_NOT_FOUND, directory);
            if (typeModel.IgnoreFileSystemNotFoundErrors == true)
            {
                r.State = ResultState.Ignored;
                typeResult.Remove(itemModel.Name, directory); // Any Files in this directory may have been processed and in the list. Need to remove them.
                Log(Level.Info, r.Exception.Message, directory);
            }
            else
            {
                typeResult.Remove(itemModel.Name, directory); // Any Files in this directory may have been processed and in the list. Need to remove them.
                typeResult.Add(new SResultModel(r));
            }
        }

        /// <summary>
        /// Replaces any entries under this name and path with one error entry carrying the
        /// exception.
        /// </summary>
        void ProcessException(IM itemModel, RM typeResult, string directory, Exception ex)
        {
            IRM r = CreateItemResultModel(itemModel.Name, directory);
            r.Exception = ex;
            typeResult.Remove(itemModel.Name, directory); // Any Files in this directory may have been processed and in the list. Need to remove them.
            typeResult.Add(new SResultModel(r));
        }

        /// <summary>
        /// A name passes when the include list is empty or its regex matches, and the exclude list
        /// is empty or its regex does not match. Reads the shared ItemModel and regex fields, so it
        /// is valid only while an item is being processed.
        /// </summary>
        bool IsTargetFile(string fileName)
        {
            if (ItemModel.IncludeFiles == null || ItemModel.IncludeFiles.Count == 0 || RegExMasks.IsMatch(fileName))
            {
                if (ItemModel.ExcludeFiles == null || ItemModel.ExcludeFiles.Count == 0 || RegExExclusionMasks.IsMatch(fileName) == false)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stateless variant that takes the item and regexes explicitly. First it rejects paths
        /// under an excluded subdirectory of the given directory; the check uses a literal
        /// backslash. Example: directory C:\data, fileName C:\data\tmp\a.log and exclusion tmp give
        /// a remainder of \tmp\a.log, which starts with \tmp\, so the result is false.
        /// </summary>
        protected bool IsTargetFile(IM itemModel, string directory, Regex regExMasks, Regex regExExclusionMasks, string fileName)
        {
            foreach (string subDirectory in itemModel.ExcludeSubDirectories.Items)
            {
                if (fileName.StartsWith(directory) && fileName.Substring(directory.Length, fileName.Length - directory.Length).StartsWith(@"\" + subDirectory + @"\"))
                {
                    return false;
                }
            }

            if (itemModel.IncludeFiles == null || itemModel.IncludeFiles.Count == 0 || regExMasks.IsMatch(fileName))
            {
                if (itemModel.ExcludeFiles == null || itemModel.ExcludeFiles.Count == 0 || regExExclusionMasks.IsMatch(fileName) == false)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// FinalizeProcess runs only after ProcessFiles completes; if the walk throws, it is
        /// skipped.
        /// </summary>
        protected async Task<int> Process(string directory, string depth, IRM itemRM)
        {
            int nFiles = await ProcessFiles(directory, depth, itemRM);
            FinalizeProcess(directory, depth, itemRM);
            return nFiles;
        }

        /// <summary>
        /// Depth-first walk. When Recurse is set, subdirectories are handled before the files of
        /// this directory, and the count returned includes the whole subtree. The depth string is
        /// dereferenced while recursing, so it must be non-null in that case.
        /// </summary>
        protected virtual async Task<int> ProcessFiles(string directory, string depth, IRM rm)
        {
            // Balanced by the decrement in finally, so TreeDepth returns to its previous value
            // even when the walk throws.
            TreeDepth++;
            int nFiles = 0;
            try
            {
                if (ItemModel.Recurse == true)
                {
                    // The second argument is true only for the top directory of the walk
                    // (TreeDepth 1).
                    foreach (FileSystemItemModel di in fsService.GetDirectoryList(directory, TreeDepth == 1 ? true : false))
                    {
                        if (di.Name == "." || di.Name == "..")
                        {
                            continue;
                        }

                        ThrowIfCancellationRequested();
                        string subDirectory = directory + Host.Separator + di.Name;
                        if (ItemModel.ExcludeSubDirectories.Contains(di.Name))
                        {
                            Log(Level.Info, Resources.TEMPLATE_DIRECTORY_MONITOR_EXCLUDING_SUB_DIRECTORY.AppendKvp(ServerManagerLibrary.Resources.DIRECTORY, subDirectory));
                            continue;
                        }
                        // Avoids a doubled separator. With separator \, depth root gives root\sub,
                        // and depth root\ gives root\sub because concatenating the null sep adds
                        // nothing.
                        string sep = depth.EndsWith(Host.Separator) ? null : Host.Separator;
                        try
                        {
                            // If the recursive call throws one of the two caught exceptions,
                            // nFiles keeps its earlier value, and the walk continues with the next
                            // subdirectory.
                            int count = nFiles;
                            nFiles = count + await ProcessFiles(subDirectory, depth + sep + di.Name, rm);
                        }
                        catch (DirectoryNotFoundException)
                        {
                            Log(Level.SystemError, Resources.ERROR_DIRECTORY_NOT_FOUND.AppendKvp(Resources.PATH, directory));
                        }
                        catch (UnauthorizedAccessException)
                        {
                            Log(Level.SystemError, Resources.ERROR_ACCESS_DENIED.AppendKvp(Resources.PATH, directory));
                        }
                    }
                }

                // Files are filtered by the shared masks of the current ItemModel. Only files that
                // pass are handed to Process and counted.
                foreach (FileSystemItemModel fi in fsService.GetFileList(directory))
                {
                    ThrowIfCancellationRequested();
                    if (IsTargetFile(fi.Name) == false)
                    {
                        continue;
                    }
                    await Process(fi, directory, depth, rm);
                    nFiles++;
                }
            }
            finally
            {
                TreeDepth--;
            }

            return nFiles;
        }

        /// <summary>
        /// Prefixes the message with the directory, as in C:\data - message.
        /// </summary>
        protected void Log(Level level, string message, string directory)
        {
            Log(level, directory + " - " + message);
        }

        /// <summary>
        /// Prefixes the message with the item model's string form.
        /// </summary>
        protected void Log(Level level, string message, NameItemModel itemModel)
        {
            Log(level, string.Format("{0} - {1}", itemModel, message));
        }
    }
}
