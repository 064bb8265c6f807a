/*
 * Watches text log files, reads only the bytes added since the last pass, splits them into entries
 * and runs the configured filters to produce per-file results. A full scheduled pass
 * (ExecuteFunctionEx) and a targeted pass (ExecuteFunctionItemEx) both end in the same per-file
 * reader. The targeted pass takes the items queued by file-system watchers and by
 * RefreshSubscriptions. Each pass resumes from the length and last entry stored in the previous
 * result held by typeState. The shared state lock is held during passes, subscription refreshes
 * and timer callbacks, while synchObject guards the watcher list. Size, idle and delta triggers
 * are checked after each file is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;
using Logger = XPlatformShared.Logger;
using Math = System.Math;
using Formatting = XPlatformShared.Formatting;
using Renci.SshNet.Common;

namespace ServerManagerService
{
    /// <summary>
    /// Subclasses supply the result-model factories and the per-entry HandleEntry. The five type
    /// parameters tie the template, item, item-result and state types together, so the casts in the
    /// constructor, Initialize and Refresh hold at run time.
    /// </summary>
    public abstract class BaseTextLogMonitor<TBaseTemplateLogCollectionModel, TTextLogBaseModel, TItemModel, TItemResultModel, TStateDat> : BaseFunctionMonitor
		where TBaseTemplateLogCollectionModel : BaseTemplateLogCollectionModel
		where TTextLogBaseModel : FileSystemBaseModel<TItemModel>
        where TItemModel : TextLogMonitorBaseItemModel
		where TItemResultModel : TextLogMonitorItemResultModel
        where TStateDat : BaseTextLogMonitorStateDat<TBaseTemplateLogCollectionModel, TTextLogBaseModel, TItemModel>
	{
        /// <summary>
        /// Guards the monitors list, which is changed by RefreshSubscriptions and by SignalStop.
        /// </summary>
        private readonly object synchObject = new object();

        /// <summary>
        /// False until the first RefreshSubscriptions has finished, even if it failed. While false,
        /// Minimal-read items are not queued for an initial read when their watcher is created.
        /// </summary>
        private bool initialized;

		protected TTextLogBaseModel typeModel;
		/// <summary>
		/// The item result being built by the current per-file read. ReadLines and HandleEntry
		/// write into it, so it is valid only while ExecuteAsync(item, filters, file) is running.
		/// </summary>
		protected TItemResultModel itemRM;
		protected TStateDat typeState;

		/// <summary>
		/// Assigned by the using statement in the per-file read and used by ExecuteTriggerOptions
		/// to get file size and time; outside a read it refers to a disposed service.
		/// </summary>
		private FileSystemService fsService;

        public LogTypes LogType { get; private set; }

        /// <summary>
        /// Files processed by the last full pass; reset at the start of each full pass and passed
        /// to completion actions.
        /// </summary>
        public HashSet<string> TargetFileNames { get; private set; }

        /// <summary>
        /// One entry per active FileSystemWatcher, with the item model it serves and the resolved
        /// file name.
        /// </summary>
        private readonly List<DWData<TItemModel>> monitors = new List<DWData<TItemModel>>();

		/// <summary>
		/// Counts entries since the last progress message and wraps back to zero at
		/// MESSAGE_OUTPUT_FREQ; msgTotal keeps counting across files and passes.
		/// </summary>
		protected int msgInc;
		protected int msgTotal;
        protected const int MESSAGE_OUTPUT_FREQ = 1000;

        /// <summary>
        /// Created lazily by ParseText and kept for the life of the monitor, so regexes are not
        /// rebuilt for every entry.
        /// </summary>
        private Dictionary<string, Regex> compiledRegExs;

        protected BaseTextLogMonitor(HostModel hostModel,
            TemplateModel templateModel, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, templateModel, startDateTime, observer)
        {
			// State is set by the base constructor; the cast throws if it is not the TStateDat
			// this subclass declares.
			typeState = (TStateDat)State;
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            // Throws InvalidCastException if the template's type model does not match the generic
            // arguments.
            TBaseTemplateLogCollectionModel typeTemplateModel = (TBaseTemplateLogCollectionModel)Template.TypeModel;
            LogType = typeTemplateModel.LogType;
            typeModel = (TTextLogBaseModel)typeTemplateModel.TypeModel;
        }

        #region abstract methods
        protected abstract SResultModel CreateResultModel(DWData<TItemModel> dwData);
        protected abstract SResultModel CreateResultModel(TItemModel itemModel, DWData<TItemModel> dwData);
        protected abstract SResultModel CreateResultModel(TItemResultModel resultItemModel);
        protected abstract TItemResultModel CreateItemResultModel(string mask, string fileName);
        protected abstract TItemResultModel CreateItemResultModel(TItemModel itemModel, Exception ex = null);
        protected abstract TItemResultModel CreateItemResultModel(string mask, ResultState state, string message);
        /// <summary>
        /// Receives each parsed entry after the string overload below has counted it, parsed its
        /// columns and stored it as LastEntry.
        /// </summary>
        protected abstract void HandleEntry(TextLogItemModelFilterImpls maskModelFilterImpls, TextLogEntry entry);
        #endregion

        /// <summary>
        /// Called once per file before filtering, and only when at least one entry was downloaded.
        /// </summary>
        protected virtual void Commit(string fileName)
        {
        }

        #region override methods
        public override ResultTypes ResultType
        {
            get { return ResultTypes.TextLogMonitor; }
        }

        public override void Refresh(DateTime now)
        {
            base.Refresh(now);
            // Reloaded on every refresh so edits to the template's item list reach the watchers
            // and the next pass.
            typeModel = (TTextLogBaseModel)((TBaseTemplateLogCollectionModel)Template.TypeModel).TypeModel;
            if (Canceled)
                return;

            // Runs in the background without being awaited; its errors are logged inside
            // RefreshSubscriptions.
            if (RequiresSubscriptionThread)
                RefreshSubscriptions().FireAndForget();
        }

		public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            // A null collectionItem means a scheduled full pass; otherwise the call was queued by
            // ExecuteExAsync with a dictionary or an object array, handled by
            // ExecuteFunctionItemEx.
            if (collectionItem == null)
                return await ExecuteFunctionEx();

            return await ExecuteFunctionItemEx();
        }

		protected override async Task InitializeSubscriptionThread()
        {
            await RefreshSubscriptions();
        }

        public override void SignalStop(object sender = null)
        {
            base.SignalStop(sender);

            lock (synchObject)
            {
                // The stopped notification is raised only when at least one watcher existed.
                if (monitors.Count > 0)
                {
                    // Only watchers still raising events are disabled and disposed; those already
                    // disabled are just dropped by the Clear below.
                    foreach (DWData<TItemModel> dw in monitors)
                        if (dw.Watcher.EnableRaisingEvents)
                        {
                            dw.Watcher.EnableRaisingEvents = false;
                            dw.Watcher.Dispose();
                            Log(Level.Warning, String.Format("{0}  {1}: {2}", Resources.TEXT_LOG_MONITOR_WATCHER_SHUTDOWN, Resources.MASK, dw.ItemModel));
                        }

                    monitors.Clear();
                    OnSubscriptionThreadStopped(State.SResultModel.ResultModel).FireAndForget();
                }
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Watcher Changed handler. The changed path is matched against the file set that typeState
        /// tracks for each item, and a targeted read is queued for each match.
        /// </summary>
        private void OnChanged(object sender, FileSystemEventArgs e)
        {
			try
			{
				bool found = false;
				foreach (TItemModel itemModel in typeModel.ItemModels)
				{
					try
					{
						// An error for one item is logged so that the remaining items are still
						// checked.
						if (typeState.ContainsFileName(itemModel, e.FullPath))
						{
                            List<string> fileNames = new List<string>();
                            fileNames.Add(e.FullPath);
                            // The object array { item, list of paths } is the shape
                            // ExecuteFunctionItemEx expects in its object[] branch.
                            ExecuteExAsync(new object[] { itemModel, fileNames });
                            found = true;
						}
					}
					catch (Exception ex)
					{
                        Log(Level.Error, ex.Message);
					}
				}

				if (!found)
				{
                    Log(Level.Info, "Received orphaned file system changed event.  Filename: " + e.FullPath);
                }

                // Also runs the less-than rules after every change event, whether or not a file
                // matched.
                typeState.OnTimerCallbackAsync(DateTime.Now, this).FireAndForget();
			}
			catch (Exception ex)
			{
                Log(Level.Error, ex.Message);
			}
        }

        /// <summary>
        /// Created and Deleted handler: only refreshes the tracked file set under the state lock
        /// and does not read any file; RefreshSubscriptions picks up the new set later.
        /// </summary>
        private void OnDirectoryContentsUpdated(object sender, FileSystemEventArgs e)
        {
            try
            {
                typeState.Lock(cts.Token);
                try
                {
                    typeState.Refresh(this);
                }
                finally
                {
                    typeState.UnLock();
                }
            }
            catch (Exception ex)
            {
                Log(Level.Error, ex.Message);
            }
        }

		/// <summary>
		/// Synchronises the watcher list with the item models and queues initial reads. Under the
		/// state lock and synchObject it drops stale watchers, creates missing ones and collects
		/// the items to read. The reads are started only after the lock is released, because
		/// ExecuteFunctionItemEx takes the same lock.
		/// </summary>
		private async Task RefreshSubscriptions()
        {
			try
			{
				// A null value for a key means there is no file to read; ExecuteAsync(item, list,
				// result) turns that into a not-found result.
				Dictionary<TItemModel, List<string>> itemModelsToExecute = new Dictionary<TItemModel, List<string>>();

				await typeState.LockAsync(this.cts.Token);
				try
				{
					// Rebuilds the tracked file set first, so the ContainsItemModel and
					// ContainsFileName checks below see current data.
					typeState.Refresh(this);

					lock (synchObject)
					{
						// check for any item models which no longer exist
						List<DWData<TItemModel>> itemsToRemove = null;
						foreach (DWData<TItemModel> dw in monitors)
						{
                            // A watcher is stale when its item model was removed from the state.
                            if (!typeState.ContainsItemModel(dw.ItemModel))
                            {
                                if (itemsToRemove == null)
                                    itemsToRemove = new List<DWData<TItemModel>>();

                                itemsToRemove.Add(dw);
                                continue;
                            }

                            // Mask watchers are kept as long as their item exists; only watchers
                            // on a single concrete file are checked against the file set.
                            if (CBPath.IsMask(dw.Watcher.Filter))
                                continue;

                            // if we are watching this specific file name, then check validity of it
                            string escapedPath, fileName;
                            escapedPath = CBPath.GetEscapedPath(Host, dw.ItemModel.Name, false, out fileName);
                            // The watched file is rebuilt as the item's escaped directory plus the
                            // watcher filter, for example "D:\logs" + "\" + "app.log", and must
                            // still be in the tracked set.
                            if (!typeState.ContainsFileName(dw.ItemModel, escapedPath + @"\" + dw.Watcher.Filter))
                            {
                                if (itemsToRemove == null)
                                    itemsToRemove = new List<DWData<TItemModel>>();

                                itemsToRemove.Add(dw);
                            }
						}

                        if (itemsToRemove != null)
						{
							foreach (DWData<TItemModel> itemToRemove in itemsToRemove)
							{
								// Removed watchers are disabled and logged to history, but not
								// disposed here.
								itemToRemove.Watcher.EnableRaisingEvents = false;
                                monitors.Remove(itemToRemove);
                                LogToHistory(CreateResultModel(itemToRemove), false);
							}
						}

						foreach (TItemModel itemModel in typeModel.ItemModels)
						{
							try
							{
                                bool found = false;
                                foreach (DWData<TItemModel> dw in monitors)
                                {
                                    // A mask item counts as watched when any watcher has the same
                                    // name. A concrete file also needs the watcher filter to equal
                                    // its current file name, so a change in the resolved name
                                    // creates a new watcher.
                                    if (dw.ItemModel.Name == itemModel.Name)
                                    {
                                        if (CBPath.IsMask(itemModel.Name))
                                        {
                                            // A watched mask that currently matches nothing is
                                            // queued with null so that its result shows not found.
                                            if (typeState.GetMatchingFiles(itemModel).Length == 0)
                                                itemModelsToExecute.Add(itemModel, null);

                                            found = true;
                                            break;
                                        }
                                        else
                                        {
                                            FileInfo fi = new FileInfo(itemModel.Name);
                                            if (dw.Watcher.Filter == fi.Name)
                                            {
                                                found = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                                if (!found)
                                {
                                    // The item name is escaped, converted to a UNC path for the
                                    // host, then split into the watcher directory and file filter.
                                    DWData<TItemModel> newDW = new DWData<TItemModel> { ItemModel = itemModel, FileName = CBPath.EscapePath(itemModel.Name, false) };
                                    newDW.FileName = Host.GetUncPathFromGenericPath(newDW.FileName);
                                    string directoryName, fileName;
                                    directoryName = CBPath.GetEscapedPath(Host, newDW.FileName, false, out fileName);
                                    // The watcher is created under the host's impersonation so it
                                    // opens the directory with the monitor's credentials.
                                    using (new Impersonation(Host, this))
                                    {
                                        try
                                        {
                                            newDW.Watcher = new FileSystemWatcher(directoryName, fileName);
                                            newDW.Watcher.Changed += new FileSystemEventHandler(OnChanged);
                                            // Created and Deleted only refresh the file set, while
                                            // Changed triggers reads.
                                            newDW.Watcher.Created += new FileSystemEventHandler(OnDirectoryContentsUpdated);
                                            newDW.Watcher.Deleted += new FileSystemEventHandler(OnDirectoryContentsUpdated);

                                            newDW.Watcher.EnableRaisingEvents = true;

                                            monitors.Add(newDW);
                                            LogToHistory(CreateResultModel(itemModel, newDW), false);
                                            // An initial read is queued only if the file exists.
                                            // Minimal items are skipped on the very first refresh,
                                            // while other read methods are always queued and start
                                            // from their stored length.
                                            if (File.Exists(newDW.FileName))
                                            {                                               
                                                if (itemModel.ReadMethod == ReadMethodTypes.Minimal)
                                                {
                                                    if (initialized)
                                                    {
                                                        itemModelsToExecute.Add(itemModel, typeState.GetMatchingFiles(itemModel).ToList());
                                                    }
                                                }
                                                else
                                                {
                                                    itemModelsToExecute.Add(itemModel, typeState.GetMatchingFiles(itemModel).ToList());
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // With IgnoreFileSystemNotFoundErrors the failure is
                                            // logged at Info instead of Error. Either way the item
                                            // is queued with null so that a not-found result is
                                            // recorded.
                                            Level level = typeModel.IgnoreFileSystemNotFoundErrors ? Level.Info : Level.Error;
                                            Log(level, String.Format("{0}  {1}: {2}  {3}: {4}", Resources.TEXT_LOG_MONITOR_WATCH_ERROR, Resources.MASK, itemModel, Resources.ERROR, ex.Message));
                                            itemModelsToExecute.Add(itemModel, null);
                                        }
                                    }

                                    // Marks the existing result entries of every file queued so
                                    // far as started, giving each a zero-length start and end
                                    // time.
                                    TextLogMonitorResultModel rm = typeState.SResultModel.ResultModel as TextLogMonitorResultModel;
                                    if (rm != null)
                                    {
                                        foreach (KeyValuePair<TItemModel, List<string>> kvp in itemModelsToExecute)
                                        {
                                            if (kvp.Value == null)
                                                continue;

                                            foreach (string logFileName in kvp.Value)
                                            {
                                                SResultModel srm = rm.Get(kvp.Key.Name, logFileName);
                                                if (srm != null)
                                                {
                                                    srm.Message = Resources.STARTED;
                                                    srm.StartTime = DateTime.Now;
                                                    srm.EndTime = srm.StartTime;
                                                }
                                            }
                                        }
                                    }
                                    // The start notification is raised for each newly created
                                    // watcher. itemModelsToExecute is built here and executed
                                    // after the state lock is released.
                                    OnSubscriptionThreadStarted(typeState.SResultModel.ResultModel);
                                }
							}
							catch (Exception ex)
							{
                                Log(Level.Error, String.Format(String.Format("{0}  {1}: {2}  {3}: {4}", Resources.TEXT_LOG_MONITOR_WATCH_ERROR, Resources.MASK, itemModel, Resources.ERROR, ex.Message)));
                            }
						}
					}
				}
				finally
				{
					// Released before ExecuteExAsync so the queued targeted pass can take the
					// state lock.
					typeState.UnLock();
				}

				if (itemModelsToExecute.Count > 0)
					ExecuteExAsync(itemModelsToExecute);
			}
			catch (Exception ex)
			{
                Log(Level.Error, ex.Message);
			}
            finally
            {
                // Set in finally so later refreshes treat Minimal items as already initialised
                // even after a failed first refresh.
                initialized = true;
            }
        }

        /// <summary>
        /// Always false here; subclasses may override it to compare two item results.
        /// </summary>
        protected virtual bool IsRecovered(TItemResultModel currentItemRM, TItemResultModel previousItemRM)
        {
            return false;
        }

        /// <summary>
        /// Full pass over every item model and every matching file, run under the state lock.
        /// Results are collected into a fresh result model whose overall state is set at the end.
        /// </summary>
        private async Task<SResultModel> ExecuteFunctionEx()
        {
			SResultModel srm = new SResultModel(ResultType);
			TextLogMonitorResultModel fm = (TextLogMonitorResultModel)srm.ResultModel;

            TargetFileNames = new HashSet<string>();
            await typeState.LockAsync(this.cts.Token);
            try
            {
                typeState.Refresh(this);
				foreach (TItemModel itemModel in typeModel.ItemModels)
				{
					// A null or empty match list records a not-found result for the item's
					// expected file name.
					string[] fileNames = typeState.GetMatchingFiles(itemModel);
					if (fileNames == null || fileNames.Length == 0)
					{
						ProcessFileNotFound(itemModel, fm);
                    }

					// Without a logical file name, the filter set is looked up per file; with one,
					// every filter set of the item is run against every matching file.
					if (String.IsNullOrEmpty(itemModel.LogicalFileName))
					{
						foreach (string fileName in fileNames)
						{
							try
							{
                                ThrowIfCancellationRequested();
                                // The HashSet makes the Contains test redundant but harmless;
                                // duplicates are ignored either way.
                                if (!TargetFileNames.Contains(fileName))
                                    TargetFileNames.Add(fileName);
                                
                                Log(Level.Info, string.Format(Resources.STATUS_PROCESSING_FILE, fileName));
                                // A null result means no filter set exists for this file, so
                                // nothing is added.
                                TItemResultModel rm = await ExecuteAsync(itemModel, fileName);
                                if (rm != null)
                                    fm.Add(CreateResultModel(rm));
							}
							catch (DirectoryNotFoundException)
							{
								// Missing files and directories, local or over SFTP, become
								// not-found results instead of aborting the pass.
								ProcessFileNotFound(itemModel, fm, fileName);
							}
							catch (FileNotFoundException)
							{
								ProcessFileNotFound(itemModel, fm, fileName);
                            }
                            catch (SftpPathNotFoundException)
                            {
                                ProcessFileNotFound(itemModel, fm, fileName);
                            }
						}
					}
					else
					{
						foreach (TextLogItemModelFilterImpls filterImpls in typeState.GetItemModelFilterImpls(itemModel))
						{
							foreach (string fileName in fileNames)
							{
								try
								{
                                    ThrowIfCancellationRequested();
                                    Log(Level.Info, string.Format(Resources.STATUS_PROCESSING_FILE, fileName));
                                    TItemResultModel rm = await ExecuteAsync(itemModel, filterImpls, fileName);

                                    if (rm != null)
                                        fm.Add(CreateResultModel(rm));
								}
								catch (DirectoryNotFoundException)
								{
									ProcessFileNotFound(itemModel, fm, fileName);
								}
								catch (FileNotFoundException)
								{
									ProcessFileNotFound(itemModel, fm, fileName);
								}
                                catch (SftpPathNotFoundException)
                                {
                                    ProcessFileNotFound(itemModel, fm, fileName);
                                }
							}
						}
					}
				}

				fm.SetState();
				return srm;
            }
			catch (Exception ex)
			{
				// On any other failure, including cancellation, the previous result is copied and
				// every one of its items is marked Unexpected with this exception. With no
				// previous result, the exception is rethrown.
				TextLogMonitorResultModel frmp = typeState.SResultModel.ResultModel as TextLogMonitorResultModel;
				if (frmp != null)
				{
					fm = new TextLogMonitorResultModel(frmp);
                    foreach (SResultModel srmp in frmp.ResultItems)
                    {
                        srmp.StartTime = DateTime.Now;
                        srmp.Exception = ex;
                        srmp.State = ResultState.Unexpected;
                        srmp.EndTime = DateTime.Now;
                    }

					srm.ResultModel = fm;
					fm.SetState();
					return srm;
				}
				else
					throw ex;
			}
            finally
            {
                typeState.UnLock();
            }
        }

        /// <summary>
        /// Builds the expected file name from the item name, shifted to the previous day when the
        /// item implements IUsePreviousDayModel and asks for it.
        /// </summary>
        private void ProcessFileNotFound(TItemModel itemModel, TextLogMonitorResultModel typeResult)
        {
            bool usePreviousDay = false;
            IUsePreviousDayModel iupm = itemModel as IUsePreviousDayModel;
            if (iupm != null)
                usePreviousDay = iupm.UsePreviousDay;

            string fileName = CBPath.EscapePathEx(Host, itemModel.Name, usePreviousDay);

            ProcessFileNotFound(itemModel, typeResult, fileName);
        }

		/// <summary>
		/// Adds one result carrying a FileNotFoundException. With IgnoreFileSystemNotFoundErrors it
		/// is forced to OK and written to the event log; otherwise the state is whatever
		/// CreateItemResultModel set.
		/// </summary>
		private void ProcessFileNotFound(TItemModel itemModel, TextLogMonitorResultModel typeResult, string fileName)
		{
            TItemResultModel irm = CreateItemResultModel(itemModel.Name, fileName);
            irm.Exception = new FileNotFoundException(Resources.ERROR_FILE_NOT_FOUND, fileName);
			if (typeModel.IgnoreFileSystemNotFoundErrors)
			{
				irm.State = ResultState.OK;
				Log(Level.Eventlog, irm.Exception.Message, fileName);
            }
            typeResult.Add(new SResultModel(irm));
		}

        /// <summary>
        /// Targeted pass for work queued by RefreshSubscriptions or the watchers. It starts from a
        /// copy of the last stored result, so items and files not touched here keep their previous
        /// values.
        /// </summary>
        private async Task<SResultModel> ExecuteFunctionItemEx()
        {
            // When this monitor calls itself, the lock is assumed to be held already; otherwise a
            // failed LockAsync means another pass is running and this one is rejected.
            if (!IsCalledFromSelf)
            {
                if (!await typeState.LockAsync())
                    throw new Exception(Resources.ALREADY_RUNNING);
            }

            try
            {
                TextLogMonitorResultModel typeResultModel = State.SResultModel?.ResultModel as TextLogMonitorResultModel;
                if (typeResultModel != null)
                    typeResultModel = new TextLogMonitorResultModel(typeResultModel);
                else
                    typeResultModel = new TextLogMonitorResultModel();

                // A dictionary of item to file list comes from RefreshSubscriptions; an object
                // array comes from OnChanged.
                var dictionary = collectionItem as Dictionary<TItemModel, List<string>>;
                if (dictionary != null)
                {
                    foreach (var kvp in dictionary)
                    {
                        await ExecuteAsync(kvp.Key, kvp.Value, typeResultModel);
                    }
                }
                else
                {
                    object[] paramArray = collectionItem as object[];
                    if (paramArray != null)
                    {
                        TItemModel itemModel = (TItemModel)paramArray[0];
                        // The second array element may also be a single path string, which takes
                        // the single-file overload.
                        List<string> logFullPaths = paramArray[1] as List<string>;
                        if (logFullPaths != null)
                        {
                            await ExecuteAsync(itemModel, logFullPaths, typeResultModel);
                        }
                        else
                            await ExecuteAsync(itemModel, (string)paramArray[1], typeResultModel);
                    }
                }

                typeResultModel.SetState();
                return new SResultModel(typeResultModel);
            }
            finally
            {
                if (!IsCalledFromSelf)
                {
                    typeState.UnLock();
                }
            }
        }

        private async Task ExecuteAsync(TItemModel itemModel, List<string> fileNames, TextLogMonitorResultModel resultModel)
        {
            // A null or empty list replaces all of the item's results with one not-found result.
            // It carries no exception when not-found errors are ignored, and an exception
            // otherwise.
            if (fileNames == null || fileNames.Count == 0)
            {
                TItemResultModel irm;
                if (typeModel.IgnoreFileSystemNotFoundErrors)
                {
                    irm = CreateItemResultModel(itemModel, null);
                    irm.Message = Resources.ERROR_FILE_OR_PATH_NOT_FOUND;
                    resultModel.Remove(itemModel.Name);
                    resultModel.Add(CreateResultModel(irm));
                }
                else
                {
                    irm = CreateItemResultModel(itemModel, new Exception(Resources.ERROR_FILE_OR_PATH_NOT_FOUND));
                    resultModel.Remove(itemModel.Name);
                    resultModel.Add(CreateResultModel(irm));
                }
                return;
            }

            // Every filter set of the item runs on every file, and each result replaces the stored
            // result for that item and file.
            foreach (TextLogItemModelFilterImpls filterImpls in typeState.GetItemModelFilterImpls(itemModel))
            {
                foreach (string fileName in fileNames)
                {
                    // Checked before each file so a cancel stops the loop between files.
                    if (Canceled)
                        throw new OperationCanceledException(Resources.CANCELED);
                    Log(Level.Warning, Resources.SCANNING.AppendKvp(Resources.FILE, fileName));
                    TItemResultModel frmi = await ExecuteAsync(itemModel, filterImpls, fileName);

                    resultModel.Remove(itemModel.Name, fileName);
                    resultModel.Add(CreateResultModel(frmi));
                }
            }
        }

        private async Task ExecuteAsync(TItemModel itemModel, string fileName, TextLogMonitorResultModel resultModel)
        {
            Log(Level.Info, string.Format("Scanning '{0}'...", fileName));
            TItemResultModel frmi = await ExecuteAsync(itemModel, fileName);
            // The stored result for this file is removed even when nothing replaces it, which
            // happens when no filter set matches the file.
            resultModel.Remove(itemModel.Name, fileName);
            if (frmi != null)
                resultModel.Add(CreateResultModel(frmi));
        }

		private async Task<TItemResultModel> ExecuteAsync(TItemModel itemModel, string fileName)
		{
            // A null filter set means this file has no filters configured, so the file is not
            // read.
            TextLogItemModelFilterImpls filterImpls = typeState.GetItemModelFilterImpls(itemModel, fileName);
            if (filterImpls != null)
            {
                return await ExecuteAsync(itemModel, filterImpls, fileName);
            }
            return null;
		}

        /// <summary>
        /// Reads one file for one filter set. It opens the file, positions the reader by the read
        /// method and the previous result, reads the new entries, runs the filters and then applies
        /// the size and idle triggers. The previous result's LastKnownLength is the resume point,
        /// and the new LastKnownLength written here becomes the next resume point.
        /// </summary>
        private async Task<TItemResultModel> ExecuteAsync(TItemModel itemModel, TextLogItemModelFilterImpls filterImpls, string fileName)
        {
            itemRM = CreateItemResultModel(filterImpls.ItemModel.Name, fileName);

            try
            {
                Log(Level.Info, "Downloading...", fileName);

                using (fsService = new FileSystemService(Host, cts))
                {
                    StreamReader sr = null;
                    try
                    {
                        // The Unicode flag of the entry pattern model is passed to OpenAsync when
                        // the file is opened.
                        sr = await fsService.OpenAsync(fileName, filterImpls.ItemModel.EntryPatternModel.Unicode);

                        // An empty file ends the read with length 0; the finally block still runs
                        // the size and idle triggers.
                        if (sr.BaseStream.Length == 0)
                        {
                            itemRM.LastKnownLength = 0;
                            return itemRM;
                        }
                        else if (sr.BaseStream.Length < 0)
                            throw new Exception(Resources.ERROR_FILE_LENGTH_NEGATIVE);

                        bool readData = true;
                        TItemResultModel previousRM = null;
                        // Minimal skips all positioning, so the file is read from the start on
                        // every pass.
                        if (filterImpls.ItemModel.ReadMethod != ReadMethodTypes.Minimal)
                        {
                            // -1 means there is no usable previous position: no earlier result
                            // exists, or the earlier result is Disabled.
                            long from = -1;

                            TextLogEntry lastEntry = null;
                            previousRM = typeState.Get<TItemResultModel>(filterImpls.ItemModel.Name, fileName);
                            if (previousRM != null)
                            {
                                if (previousRM.State != ResultState.Disabled)
                                {
                                    from = previousRM.LastKnownLength;
                                    lastEntry = previousRM.LastEntry;
                                }
                            }

                            // If ItemModel.ReadMethod is set to Tail and For some 
                            // reason the previous RM data is not available set the 
                            // from to 0 which will treat as if the read method was 
                            // Default.
                            if (filterImpls.ItemModel.ReadMethod == ReadMethodTypes.Tail && from == -1)
                                from = 0;

                            // With no previous position and a read method other than Tail, the
                            // first pass only sets the baseline at end of file. readData is set to
                            // false so that no filters run, and the next pass reads only the text
                            // added after it.
                            if (from == -1)
                            {
                                // Don't read any lines just yet
                                Seek(sr.BaseStream, sr.BaseStream.Length);
                                itemRM.Message = Resources.TEXT_LOG_MONITOR_EOF.AppendKvp(Resources.FILE_LENGTH, sr.BaseStream.Length);
                                Log(Level.Warning, itemRM.Message, fileName);
                                readData = false;
                            }
                            else if (from > 0)
                            {
                                // A file shorter than the stored length was truncated or replaced.
                                // The reader is moved back to just after the last known entry when
                                // one exists, and stays at the start otherwise.
                                if (sr.BaseStream.Length < from)
                                {
                                    Log(Level.Eventlog, Resources.TEXT_LOG_MONITOR_FILE_TRUNCATED, 
                                        new Dictionary<string, object>()
                                        { { Resources.FILE, fileName },
                                          { Resources.TEXT_LOG_MONITOR_LAST_KNOWN_LENGTH, from },
                                          { Resources.TEXT_LOG_MONITOR_CURRENT_LENGTH, sr.BaseStream.Length } }); 
                                    // Restart at the previously known Last Entry
                                    if (lastEntry != null)
                                    {
                                        if (filterImpls.ItemModel.EntryPatternModel.DelimitLines &&
                                            filterImpls.ItemModel.EntryPatternModel.DelimiterType == DelimiterTypes.SingleLine)
                                        {
                                            // For single-line entries the whole file is searched
                                            // for the last occurrence of the previous last entry,
                                            // and reading resumes right after it, or at 0 if it is
                                            // not found.
                                            int index = sr.ReadToEnd().LastIndexOf(lastEntry.Message);
                                            if (index > -1)
                                                sr.BaseStream.Seek(index + lastEntry.Message.Length, SeekOrigin.Begin);

                                            else
                                                sr.BaseStream.Seek(0, SeekOrigin.Begin);
                                            
                                        }
                                        else
                                        {
                                            // Other entry layouts use AdvanceToLastPosition, which
                                            // may return a new reader that replaces sr.
                                            sr = TextLogAdvanceUtil.AdvanceToLastPosition(filterImpls.ItemModel.EntryPatternModel,
                                                fileName, sr, lastEntry.Message, this);
                                        }
                                    }
                                }
                                else
                                {
                                    // Normal case: resume at the stored length, and carry over the
                                    // partial single-line text left over from the previous pass.
                                    Seek(sr.BaseStream, from);
                                    // The new From is taken from the stream position after
                                    // seeking, and ReadLines returns the position the next pass
                                    // should start from.
                                    itemRM.PendingSingleLineData = previousRM.PendingSingleLineData;
                                }
                            }
                        }

                        // Update the From column to read to start reading from this 
                        // location the next time through...
                        itemRM.From = sr.BaseStream.Position;

                        // Read the lines
                        itemRM.LastKnownLength = ReadLines(filterImpls, sr, itemRM.From);

                        // When readData is false, the lines from the end-of-file baseline are
                        // still counted by ReadLines but no filters run and no message is
                        // replaced.
                        if (readData)
                        {
                            if (itemRM.NumberOfEntriesDownloaded > 0)
                            {
                                Commit(fileName);

                                Log(Level.Info, string.Format("Filtering {0} entries...", itemRM.NumberOfEntriesDownloaded, filterImpls.ItemModel));

                                LogMonitorStatus status = null;
                                // Execute the Filters
                                ILogMonitorFilterImpl<TextLogEntry>[] fis = filterImpls.FilterImpls;
                                // Of all filter statuses, the one with the highest trigger level
                                // is kept; a tie keeps the first one.
                                for (int i = 0; i < fis.Length; i++)
                                {
                                    LogMonitorStatus lms = await fis[i].ExecuteAsync(ExecutableState.Completed, this);
                                    if (lms != null)
                                    {
                                        if (status == null || lms.State > status.State)
                                            status = lms;
                                    }
                                }

                                if (status != null)
                                {
                                    // Only a non-null status returns early with a threshold
                                    // result; when no filter reports a status, the code falls
                                    // through to the plain download message below.
                                    itemRM.Message = itemRM.DownloadMessage;

                                    itemRM.TriggerTypes = TextLogMonitorTriggerTypes.Threshold;
                                    // Trigger levels None, Warning and Critical map to OK, Warning
                                    // and Critical; any other level maps to OK.
                                    switch (status.State)
                                    {
                                        case TriggerLevelTypes.None:
                                            itemRM.State = ResultState.OK;
                                            break;
                                        case TriggerLevelTypes.Warning:
                                            itemRM.State = ResultState.Warning;
                                            break;
                                        case TriggerLevelTypes.Critical:
                                            itemRM.State = ResultState.Critical;
                                            break;
                                        default:
                                            itemRM.State = ResultState.OK;
                                            break;
                                    }

                                    itemRM.TriggerMessage = status.Message;
                                    itemRM.EndTime = DateTime.Now;
                                    itemRM.MetaData = status.MetaData;

                                    return itemRM;
                                }
                            }
                            else
                            {
                                // With no new entries, the previous last entry is carried forward
                                // so a later truncation can still be resumed from it.
                                if (previousRM != null)
                                {
                                    itemRM.LastEntry = previousRM.LastEntry;
                                }
                            }
                            itemRM.Message = itemRM.DownloadMessage;
                            Log(Level.Warning, itemRM.Message, fileName);
                        }
                    }
                    finally
                    {
                        if (sr != null)
                            sr.Close();

                        // Runs inside the using block, so fsService is still open for GetFileInfo.
                        // It also runs before the outer catch records an error, so at that point
                        // itemRM.Exception does not yet reflect it.
                        ExecuteTriggerOptions(itemModel, itemRM);
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                // Missing-file errors propagate to the caller, which records them as not-found
                // results; every other error is stored on itemRM, which is still returned.
                throw;
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (Exception ex)
            {
                itemRM.Exception = ex.InnerException ?? ex;
                Log(Level.Error, itemRM.Exception.Message, fileName);
            }
            return itemRM;
        }

		/// <summary>
		/// A seekable stream jumps directly. A non-seekable one must still be at position 0 and is
		/// advanced by reading and discarding offset bytes one at a time.
		/// </summary>
		private void Seek(Stream stream, long offset)
		{
			if (stream.CanSeek)
			{
				stream.Seek(offset, SeekOrigin.Begin);
			}
			else
			{
				if (stream.Position != 0)
					throw new Exception(Resources.ERROR_FILE_STREAM_SEEK_NOT_SUPPORTED);

                for (int i = 0; i < offset; i++)
                {
                    stream.ReadByte();
                }
            }
		}

		/// <summary>
		/// Reads from the current reader position and passes every complete entry to HandleEntry.
		/// The returned position is where the next pass should resume. The early returns and the
		/// Custom "\n" mode return a computed position, while the normal end of the loops returns
		/// the stream position.
		/// </summary>
		private long ReadLines(TextLogItemModelFilterImpls maskModelFilterImpls, StreamReader sr, long lastKnownPosition)
		{
			string previousLine = null;
			int cnt = 0;
			string line = null;

            // Without delimiting, each line is one entry.
            if (!maskModelFilterImpls.ItemModel.EntryPatternModel.DelimitLines)
            {
                while (!sr.EndOfStream)
                {
                    ThrowIfCancellationRequested();

                    cnt++;
                    line = sr.ReadLine();
                    // A whitespace-only or NUL-led last line is not counted as an entry, and its
                    // length is left out of the returned position.
                    if (line != null && line.Length > 0 && string.IsNullOrWhiteSpace(line) && sr.EndOfStream)
                        return lastKnownPosition;

                    if (line != null && line.Length > 0 && line[0] == '\0' && sr.EndOfStream)
                        return lastKnownPosition;

                    // For example, starting at 100, the lines "abc" and "de" bring the position to
                    // 105 and then 109.
                    lastKnownPosition += line.Length + 2; // + 2 to compensate for carriage Return/Line Feed

                    HandleEntry(maskModelFilterImpls, line, cnt, lastKnownPosition);
                }
            }
            else
            {
                switch (maskModelFilterImpls.ItemModel.EntryPatternModel.DelimiterType)
                {
                    case DelimiterTypes.NewEntry:
                    case DelimiterTypes.NewCustomLine:
                        {
                            // Lines are gathered into sb until a line marks the start of a new
                            // entry; the buffered text is then passed on as one entry and the
                            // marker line begins the next buffer. The first line never closes an
                            // entry.
                            bool skipFirst = true;
                            StringBuilder sb = new StringBuilder(4096);

                            string[] newLogEntriesArray = null;
                            if (maskModelFilterImpls.ItemModel.EntryPatternModel.DelimiterType == DelimiterTypes.NewCustomLine)
                            {
                                // A NewCustomLine delimiter is split on ';' into several possible
                                // start markers, and empty parts are dropped.
                                newLogEntriesArray = maskModelFilterImpls.ItemModel.EntryPatternModel.Delimiter.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries); // find all potential custom start lines
                            }

                            while (!sr.EndOfStream)
                            {
                                if (this.Canceled)
                                    throw new OperationCanceledException(Resources.CANCELED);

                                cnt++;
                                line = sr.ReadLine();
                                // When the stream ends on a whitespace-only or NUL-led line, the
                                // buffered entry is flushed before returning.
                                if (line != null && line.Length > 0 && string.IsNullOrWhiteSpace(line) && sr.EndOfStream)
                                {                          
                                    previousLine = sb.ToString();
                                    if (!string.IsNullOrEmpty(previousLine))
                                        HandleEntry(maskModelFilterImpls, previousLine, cnt, lastKnownPosition);

                                    return lastKnownPosition;
                                }

                                if (line != null && line.Length > 0 && line[0] == '\0' && sr.EndOfStream)
                                {
                                    previousLine = sb.ToString();
                                    if (!string.IsNullOrEmpty(previousLine))
                                        HandleEntry(maskModelFilterImpls, previousLine, cnt, lastKnownPosition);

                                    return lastKnownPosition;
                                }

                                lastKnownPosition += line.Length + 2; // + 2 to compensate for carriage Return/Line Feed

                                // Create single entries out of the "delimited" lines
                                if (skipFirst)
                                {
                                    skipFirst = false;
                                    if (!string.IsNullOrEmpty(line))
                                        sb.AppendLine(line);
                                }
                                else
                                {
                                    // The delimiter tests are checked in order: an empty delimiter
                                    // means a blank line separates entries, then a regex match,
                                    // then the custom start markers, then a plain prefix.
                                    if (maskModelFilterImpls.ItemModel.EntryPatternModel.Delimiter == string.Empty)
                                    {
                                        if (line == string.Empty)
                                        {
                                            HandleEntry(maskModelFilterImpls, sb.ToString(), cnt, lastKnownPosition);
                                            sb.Length = 0;
                                        }
                                    }
                                    else if (maskModelFilterImpls.ItemModel.EntryPatternModel.UseRegEx)
                                    {
                                        if (System.Text.RegularExpressions.Regex.IsMatch(line,
                                                maskModelFilterImpls.ItemModel.EntryPatternModel.Delimiter))
                                        {
                                            HandleEntry(maskModelFilterImpls, sb.ToString(), cnt, lastKnownPosition);
                                            sb.Length = 0;
                                        }
                                    }
                                    else if (maskModelFilterImpls.ItemModel.EntryPatternModel.DelimiterType == DelimiterTypes.NewCustomLine)
                                    {                                       
                                        if (EntryPatternModel.IsNewLogEntry(newLogEntriesArray, line))
                                        {
                                            HandleEntry(maskModelFilterImpls, sb.ToString(), cnt, lastKnownPosition);
                                            sb.Length = 0;
                                        }
                                    }
                                    else if (line.StartsWith(maskModelFilterImpls.ItemModel.EntryPatternModel.Delimiter))
                                    {
                                        HandleEntry(maskModelFilterImpls, sb.ToString(), cnt, lastKnownPosition);
                                        sb.Length = 0;
                                    }
                                    sb.AppendLine(line);
                                }
                            }

                            // Whatever is still buffered at end of stream becomes the last entry.
                            previousLine = sb.ToString();
                            if (!string.IsNullOrEmpty(previousLine))
                                HandleEntry(maskModelFilterImpls, previousLine, cnt, lastKnownPosition);
                            break;
                        }
                    case DelimiterTypes.Custom:
                        {
                            while (!sr.EndOfStream)
                            {
                                if (this.Canceled)
                                    throw new OperationCanceledException(Resources.CANCELED);

                                // EndDelimiter is compared with the two characters backslash and
                                // n, not with a newline character.
                                if (maskModelFilterImpls.ItemModel.EntryPatternModel.EndDelimiter == "\\n")
                                {
                                    // 
                                    // \n delimiter mode collects all available text and then 
                                    // breaks them into records by looking for the \n
                                    long rootpos = lastKnownPosition;
                                    // rootpos tracks the offset just past the last complete
                                    // record. Offsets are counted in characters read from
                                    // lastKnownPosition, so a trailing partial record is not
                                    // consumed.
                                    int newpos = 0;
                                    int i = sr.Read();
                                    while (i != -1)
                                    {
                                        char c = (char)i;
                                        newpos++;
                                        if (c == '\n')
                                        {
                                            if (line == null)
                                                line = string.Empty;
                                            // The carriage return is stripped, so CRLF and LF
                                            // files give the same entry text.
                                            previousLine = line.Trim(new char[] { '\r' });
                                            cnt++;
                                            HandleEntry(maskModelFilterImpls, previousLine, cnt, lastKnownPosition);
                                            // For example, starting at 0 with the text "ab\ncd",
                                            // the entry "ab" is emitted and rootpos becomes 3.
                                            // Because "cd" has no newline, the stream is moved
                                            // back to 3 and 3 is returned.
                                            rootpos = lastKnownPosition + newpos;
                                            line = null;
                                            i = sr.Read();
                                        }
                                        else
                                        {
                                            line += c;
                                            i = sr.Read();
                                        }
                                    }
                                    //
                                    // Since we consumed all the text and only wanted to break the entries at \n
                                    // we need to seek back to the the last good record we know about
                                    //
                                    if (line != null)
                                        sr.BaseStream.Seek(rootpos, SeekOrigin.Begin);

                                    return sr.BaseStream.Position;
                                }

                                // Other Custom modes join lines with CRLF into previousLine until
                                // a line ends the entry.
                                cnt++;
                                line = sr.ReadLine();
                                if (previousLine == null)
                                    previousLine = line;
                                else
                                    previousLine += "\r\n" + line;

                                // An empty end delimiter means a blank line closes the entry;
                                // otherwise the line must match the regex or end with the
                                // delimiter text.
                                if (maskModelFilterImpls.ItemModel.EntryPatternModel.EndDelimiter == string.Empty)
                                {
                                    if (line == string.Empty)
                                    {
                                        HandleEntry(maskModelFilterImpls, previousLine, cnt, lastKnownPosition);
                                        previousLine = null;
                                    }
                                }
                                else if (maskModelFilterImpls.ItemModel.EntryPatternModel.UseRegEx)
                                {
                                    if (System.Text.RegularExpressions.Regex.IsMatch(line,
                                        maskModelFilterImpls.ItemModel.EntryPatternModel.EndDelimiter))
                                    {
                                        HandleEntry(maskModelFilterImpls, previousLine, cnt, lastKnownPosition);
                                        previousLine = null;
                                    }
                                }
                                else
                                {
                                    if (line.EndsWith(maskModelFilterImpls.ItemModel.EntryPatternModel.EndDelimiter))
                                    {
                                        HandleEntry(maskModelFilterImpls, previousLine, cnt, lastKnownPosition);
                                        previousLine = null;
                                    }
                                }
                            }

                            // Text left over without an end delimiter is still passed on as a
                            // final entry.
                            if (!string.IsNullOrEmpty(previousLine))
                                HandleEntry(maskModelFilterImpls, previousLine, cnt, lastKnownPosition);
                            break;
                        }
                    case DelimiterTypes.SingleLine:
                        {
                            // Partial text saved by the previous pass is placed in front of the
                            // newly read text before splitting.
                            string s = itemRM.PendingSingleLineData + sr.ReadToEnd();

                            if (s.Length > 0)
                            {
                                // For example, with pending "ab", new text "c;d;e" and delimiter
                                // ";", the entries are "abc;" and "d;", and "e" is kept as
                                // pending.
                                string[] sArray = s.Split(new string[] 
                            { maskModelFilterImpls.ItemModel.EntryPatternModel.EndDelimiter },
                                StringSplitOptions.None);

                                for (int i = 0; i < sArray.Length; i++)
                                {
                                    // Every piece but the last is followed by a delimiter, so it
                                    // is complete and gets the delimiter back.
                                    if ((i + 1) < sArray.Length)
                                    {
                                        HandleEntry(maskModelFilterImpls, 
                                            sArray[i] + maskModelFilterImpls.ItemModel.EntryPatternModel.EndDelimiter, 
                                            i, lastKnownPosition);
                                    }
                                    else if (!string.IsNullOrEmpty(sArray[i]))
                                    {
                                        itemRM.PendingSingleLineData = sArray[i];
                                    }
                                    else
                                    {
                                        // When the text ended exactly on a delimiter, nothing is
                                        // pending.
                                        itemRM.PendingSingleLineData = null;
                                    }
                                }
                            }
                            break;
                        }
                }
            }

            return sr.BaseStream.Position;
        }

        /// <summary>
        /// Counts the entry and logs progress every MESSAGE_OUTPUT_FREQ entries. It then strips one
        /// trailing CRLF, parses columns according to the log type and records the entry as
        /// LastEntry, which is the anchor used for truncation recovery, before passing it to the
        /// subclass handler.
        /// </summary>
        private void HandleEntry(TextLogItemModelFilterImpls maskModelFilterImpls, string entry, int index, long lastKnownPosition)
		{
            if (entry == null)
            {
                // We hit a single line and have nothing left to parse.
                return;
            }

			// NumberOfEntriesDownloaded decides whether Commit and the filters run for this file.
			itemRM.NumberOfEntriesDownloaded++;
			msgTotal++;
			msgInc++;
			if (msgInc == MESSAGE_OUTPUT_FREQ)
			{
                Log(Level.Warning, String.Format("{0}  {1}: {2}", Resources.READING, Resources.ENTRIES, msgTotal));
				msgInc = 0;
			}

            if (entry.EndsWith("\r\n"))
            {
                    entry = entry.Remove(entry.Length - 2);
            }
            TextLogEntry tle = new TextLogEntry(entry) { Index = index };

			if (LogType == LogTypes.Csv)
			{
				// A Csv or Wc3 line is parsed into columns only when the position is past 0 or the
				// line index is above FirstLineNumber, so leading header lines are skipped.
				if (lastKnownPosition > 0 || index > maskModelFilterImpls.ItemModel.FirstLineNumber)
				{
					ParseCsv(maskModelFilterImpls.ItemModel.ColumnsModel.Columns, tle);
				}
			}
			// This is a separate if, so a Csv entry can also reach the regex branch when regexes
			// are configured.
			if (LogType == LogTypes.Wc3)
			{
				if (lastKnownPosition > 0 || index > maskModelFilterImpls.ItemModel.FirstLineNumber)
				{
					ParseWC3(maskModelFilterImpls.ItemModel.ColumnsModel.Columns, tle);
				}
			}
			else if (maskModelFilterImpls.ItemModel.RegExsModel.Count > 0)
			{
				ParseText(maskModelFilterImpls.ItemModel, tle);
			}

			itemRM.LastEntry = tle;
			
			HandleEntry(maskModelFilterImpls, tle);
		}

		/// <summary>
		/// Splits on commas only and maps the fields to the configured columns by position. Extra
		/// fields are ignored, and columns beyond the last field get no value.
		/// </summary>
		private void ParseCsv(ListModel<ColumnModel> columnsModel, TextLogEntry e)
		{
			string[] split = e.Message.Split(new char[] { ',' });
			for (int i = 0; i < columnsModel.Count; i++)
			{
				ColumnModel column = columnsModel.Items[i];
				if (split.Length > i)
				{
					e.AddColumn(column, split[i]);
				}
			}
		}

		/// <summary>
		/// Same positional mapping as ParseCsv, with fields separated by single spaces.
		/// </summary>
		private void ParseWC3(ListModel<ColumnModel> columnsModel, TextLogEntry e)
		{
			string[] split = e.Message.Split(new char[] { ' ' });
			for (int i = 0; i < columnsModel.Count; i++)
			{
				ColumnModel column = columnsModel.Items[i];
				if (split.Length > i)
				{
					e.AddColumn(column, split[i]);
				}
			}
		}

		/// <summary>
		/// Every enabled regex is run over the entry. Each capture group except the whole match
		/// becomes a column whose key equals the group name; group names with no matching column
		/// are ignored.
		/// </summary>
		private void ParseText(TextLogMonitorBaseItemModel model,
            TextLogEntry entry)
		{
            foreach (RegExModel regExModel in model.RegExsModel.Items)
            {
                if (!regExModel.Enabled)
                    continue;

                if (compiledRegExs == null)
                    compiledRegExs = new Dictionary<string, Regex>();

                // Looks up or adds the Regex for this model in the shared cache.
                Regex regExs = compiledRegExs.Set(regExModel);
				MatchCollection mc = regExs.Matches(entry.Message);
				foreach (Match match in mc)
				{
					foreach (Group group in match.Groups)
					{
						// Groups[0] is the Match itself, so this excludes the whole-match group.
						if (!(group is Match))
						{
							AddColumn(model.ColumnsModel, entry, group);
						}
					}
				}
			}
        }

        private void AddColumn(ColumnsModel columnsModel, BaseEntry entry, Group group)
        {
            ColumnModel columnModel = columnsModel.GetFromKey(group.Name);
            if (columnModel == null)
                return;

            entry.AddColumn(columnModel, group.Value);
        }

        /// <summary>
        /// Evaluates the less-than rules of all filter sets, which can fire when expected entries
        /// do not arrive. If the state lock is not obtained within the wait, the call returns
        /// silently and only logs when debug logging is on.
        /// </summary>
        public async Task OnTimerCallbackAsync(DateTime dt)
        {
            bool locked = await typeState.LockAsync(15000);
            if (!locked)
            {
                if (Logger.Instance.LogDebug)
                    Log(Level.Info, Resources.TEMPLATE_LESS_THAN_ERROR_LOCKED);
                return;
            }

            try
            {
                typeState.Refresh(this);

                // Nothing is evaluated when the host or template is disabled or the host is no
                // longer assigned to the template; the lock is still released in finally.
                if (!Host.ExecutionEnabledModel.Enabled)
                    return;

                if (!Template.ExecutionEnabledModel.Enabled)
                    return;

                if (!HostsObject.Instance.IsAssignedToTemplate(Host, Template))
                    return;

                List<SResultModel> srms = null;
                bool isTriggered = false;
                foreach (TextLogItemModelFilterImpls filterImpl in typeState.FilterImpls)
                {
                    // A null status means the rule produced nothing to report, so no result is
                    // made for that filter set.
                    LogMonitorStatus lms = await filterImpl.ExecuteLessThanRulesAsync(dt, this);
                    if (lms != null)
                    {
                        string name = filterImpl.ItemModel.Name;
                        TextLogMonitorItemResultModel frmi = CreateItemResultModel(name, lms.Log);

                        // A None level records a normal message; any other level records a
                        // threshold trigger and makes the saved state set triggers.
                        if (lms.State == TriggerLevelTypes.None)
                        {
                            frmi.Message = lms.Message;
                            frmi.State = MonitorStatesHelper.Map(lms.State);
                            frmi.EndTime = DateTime.Now;
                        }
                        else
                        {
                            frmi.State = MonitorStatesHelper.Map(lms.State);
                            frmi.TriggerMessage = lms.Message;
                            frmi.TriggerTypes = TextLogMonitorTriggerTypes.Threshold;
                            frmi.EndTime = DateTime.Now;
                            isTriggered = true;
                        }

                        if (srms == null)
                            srms = new List<SResultModel>();

                        srms.Add(new SResultModel(frmi));
                    }
                }

                if (srms != null)
                {
                    // The stored result is copied rather than edited, so the new results are
                    // merged into a snapshot.
                    BaseResultModel rm = State.SResultModel.ResultModel;
                    TextLogMonitorResultModel frm = rm as TextLogMonitorResultModel;
                    if (frm == null)
                        frm = new TextLogMonitorResultModel();
                    else
                        frm = new TextLogMonitorResultModel(frm);

                    foreach (SResultModel srm in srms)
                    {
                        TextLogMonitorItemResultModel itemRM = (TextLogMonitorItemResultModel)srm.ResultModel;

                        TextLogMonitorItemResultModel pItemRM = typeState.Get<TextLogMonitorItemResultModel>(itemRM.Key, itemRM.FileName);
                        if (pItemRM != null)
                        {
                            // A result that is OK now, while its previous result was Warning or
                            // worse, counts as a recovery: it is saved to history and the
                            // recovered actions run.
                            if (srm.State == ResultState.OK && pItemRM.State >= ResultState.Warning)
                            {
                                SaveToHistory(srm);
                                await FireRecoveredActions(srm);
                            }
                            // The read cursor and counters are copied from the previous result so
                            // the next text read still resumes at the right position.
                            itemRM.From = pItemRM.From;
                            itemRM.LastKnownLength = pItemRM.LastKnownLength;
                            itemRM.PendingSingleLineData = pItemRM.PendingSingleLineData;
                            itemRM.LastEntry = pItemRM.LastEntry;

                            itemRM.NumberOfEntriesDownloaded = pItemRM.NumberOfEntriesDownloaded;
                            itemRM.NumberOfEntriesFiltered = pItemRM.NumberOfEntriesFiltered;

                            // Replaces the stored entry for the same key and file; without a
                            // previous result the new one is only added.
                            frm.Remove(itemRM.Key, itemRM.FileName);
                        }
                        frm.Add(srm);
                    }

                    frm.SetState();

                    SResultModel srm2 = new SResultModel(frm);
                    if (isTriggered)
                        State.SetTriggers(srm2);

                    SaveState(srm2);

                    // Publishes the refreshed state for this host and template pair.
                    MonitorsObject.Instance.OnStateUpdated(new uint[] { Host.Id, Template.Id },
                        new MonitorStatusModel(false, State.SResultModel));
                }
            }
            catch (Exception ex)
            {
                Log(Level.Error, ex.Message);
            }
            finally
            {
                typeState.UnLock();
            }
        }

        /// <summary>
        /// Fills in file size and time, works out idle time and growth, and checks the idle,
        /// maximum-size and delta triggers in that order. The first trigger that fires throws a
        /// MonitorException, so the later checks do not run for this file.
        /// </summary>
        protected void ExecuteTriggerOptions(TItemModel itemModel,
            TextLogMonitorItemResultModel rm)
        {
            // Results that already failed get no trigger checks.
            if (rm.Exception != null)
                return;

            try
            {
                if (fsService != null)
                {
                    Tuple<long, DateTime> tpl = fsService.GetFileInfo(rm.FileName);
                    rm.Size = (ulong)tpl.Item1;
                    rm.LastModifiedDT = tpl.Item2;
                }

                DateTime dt = DateTime.Now;
                TextLogMonitorItemResultModel previousRM = typeState.Get<TextLogMonitorItemResultModel>(itemModel.Name, rm.FileName);
                // A previous result with a real modification time is the baseline. Any change in
                // size or time restarts the idle clock; an unchanged file keeps the first
                // unchanged time and measures idle time from it.
                if (previousRM != null && previousRM.LastModifiedDT.Ticks > 0)
                {
                    rm.LastKnownSize = previousRM.Size;
                    if (previousRM.Size != rm.Size || previousRM.LastModifiedDT != rm.LastModifiedDT)
                    {
                        rm.FirstModifiedDT = DateTime.Now;
                    }
                    else
                    {
                        rm.FirstModifiedDT = previousRM.FirstModifiedDT;
                        // For example, if the file has been unchanged since 10:00 and the check
                        // runs at 10:30, IdleTS is 30 minutes.
                        rm.IdleTS = new TimeSpan(dt.Ticks - previousRM.FirstModifiedDT.Ticks);
                    }
                }
                else
                {
                    // Without a baseline, the size is compared with itself, so the delta is 0, and
                    // the idle clock starts at the file's modification time or now.
                    rm.LastKnownSize = rm.Size;
                    if (rm.LastModifiedDT.Ticks > 0)
                        rm.FirstModifiedDT = rm.LastModifiedDT;
                    else
                        rm.FirstModifiedDT = DateTime.Now;
                }

                if (itemModel.IdleFileEnabled && rm.IdleTS.Ticks > 0 && rm.IdleTS.Ticks > itemModel.IdleFileThresholdTicks)
                {
                    rm.TriggerTypes |= TextLogMonitorTriggerTypes.Idle;
                    rm.Threshold = String.Format("{0} {1}", itemModel.IdleFileThreshold, itemModel.IdleFileUnits.ToString());
                    throw new MonitorException(Resources.FILE_MONITOR_IDLE_TRIGGERED + "  " + Resources.IDLE_TIME_SPAN + ": " + rm.IdleTS.ToDetailString(false));
                }

                // For example, a last size of 800 and a current size of 1000 give 100 × (1 − 0.8)
                // = 20 percent. A shrink from 1000 to 800 gives −25.
                if (rm.Size > 0)
                    rm.DeltaPercent = (int)(new decimal(100) * (1M - (((decimal)rm.LastKnownSize) / ((decimal)rm.Size))));

                // Both sizes are unsigned. Unless overflow checking is on, a shrink wraps and then
                // converts back to a negative long, so 800 − 1000 gives −200.
                rm.DeltaSize = (long)(rm.Size - rm.LastKnownSize);

                // Check file size limit
                FileSizeModel fsm = itemModel.FileSizeModel;

                if (fsm.MaxEnabled)
                {
                    if (fsm.MaxUnits == SizeThresholdUnitTypes.Percent)
                    {
                        // Percent limits are not handled for the maximum size; the
                        // NotSupportedException is caught below and stored on rm.
                        throw new NotSupportedException();
                    }
                    else
                    {
                        rm.Threshold = String.Format("{0} {1}", fsm.MaxThreshold, fsm.MaxUnits.ToString());
                        // The threshold is converted to bytes using the unit name, so 10 MB-style
                        // settings compare against the byte size.
                        ulong maxSize = Formatting.BinarySize.ConvertToBytes(fsm.MaxThreshold, fsm.MaxUnits.ToString());
                        if (rm.Size > maxSize)
                        {
                            rm.TriggerTypes |= TextLogMonitorTriggerTypes.Maximum;
                            throw new MonitorException(Resources.FILE_MONITOR_MAX_SIZE_TRIGGERED + "  " + Resources.SIZE + ": " + rm.SizeString + "  " + Resources.THRESHOLD + ": " + rm.Threshold);
                        }
                    }
                }

                // Check file delta
                if (fsm.DeltaEnabled)
                {
                    if (fsm.DeltaUnits == SizeThresholdUnitTypes.Percent)
                    {
                        rm.Threshold = string.Format("{0}%", fsm.DeltaThreshold);
                        // The absolute percent is compared, so growth and shrinkage trigger alike;
                        // the message says increased or decreased by sign.
                        if (Math.Abs(rm.DeltaPercent) >= (int)fsm.DeltaThreshold)
                        {
                            rm.TriggerTypes |= TextLogMonitorTriggerTypes.Delta;
                            string sChanged = (rm.DeltaPercent >= 0) ? Resources.MONITOR_DELTA_INCREASED : Resources.MONITOR_DELTA_DECREASED;
                            Dictionary<string, object> args = new Dictionary<string, object>();
                            args.Add(Resources.TEMPLATE_DISK_MONITOR_SIZE_CHANGED_BY,
                                rm.DeltaPercent + "%");
                            throw new MonitorException(sChanged, args);
                        }
                    }
                    else
                    {
                        string units = fsm.DeltaUnits.ToString();
                        ulong deltaSize = Formatting.BinarySize.ConvertToBytes(fsm.DeltaThreshold, units);
                        rm.Threshold = string.Format("{0} {1}", fsm.DeltaThreshold, fsm.DeltaUnits.ToString());
                        // The absolute byte delta is compared with the threshold converted to
                        // bytes; the increase or decrease wording still follows the sign of the
                        // percent.
                        if (Math.Abs((decimal)rm.DeltaSize) >= deltaSize)
                        {
                            rm.TriggerTypes |= TextLogMonitorTriggerTypes.Delta;
                            string sChanged = (rm.DeltaPercent >= 0) ? Resources.MONITOR_DELTA_INCREASED : Resources.MONITOR_DELTA_DECREASED;

                            Dictionary<string, object> args = new Dictionary<string, object>();
                            args.Add(Resources.TEMPLATE_DISK_MONITOR_SIZE_CHANGED_BY,
                                Formatting.BinarySize.Format((ulong)Math.Abs(rm.DeltaSize)));

                            throw new MonitorException(sChanged, args);
                        }
                    }
                }
            }
            catch (MonitorException ex)
            {
                // A trigger message already set by the filters is kept in front of the size or
                // idle message in the combined exception.
                string triggerMessage = rm.TriggerMessage;
                if (!String.IsNullOrEmpty(triggerMessage))
                    rm.Exception = new Exception(triggerMessage + "\r\n" + ex.Message);
                else
                    rm.Exception = ex;
                // Size and idle triggers always give Warning, even if the filters set a higher
                // state.
                rm.State = ResultState.Warning;
                Log(Level.Eventlog, rm.DisplayMessage);
            }
            catch (FileNotFoundException)
            {
                // A missing file propagates unchanged; any other error is stored on rm without
                // changing its state.
                throw;
            }
            catch (Exception ex)
            {
                rm.Exception = ex;
            }
        }

        /// <summary>
        /// Adds the file name to the log data under the FILE key.
        /// </summary>
        protected void Log(Level level, string message, string fileName)
        {
            Log(level, message, new Dictionary<string, object> { { Resources.FILE, fileName } });
        }

        protected void Log(Level level, string message, string fileName, string key, object value)
        {
            Log(level, message, new Dictionary<string, object> { { Resources.FILE, fileName }, { key, value } });
        }
        #endregion

        /// <summary>
        /// Completion actions get the files processed by the last full pass; data.FileNames is left
        /// as the base class set it when there are none.
        /// </summary>
        protected override MonitorActionData CreateCompleteActionData(SResultModel srm)
        {
            MonitorActionData data = base.CreateCompleteActionData(srm);
            if (TargetFileNames != null && TargetFileNames.Count > 0)
            {
                data.FileNames = TargetFileNames.ToList<string>();
            }
            return data;
        }
    }
}
