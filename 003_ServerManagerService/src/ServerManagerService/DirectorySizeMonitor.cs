/*
 * Tracks the size and file count of directories in real time with one FileSystemWatcher per
 * directory. A first full execution supplies a baseline for each directory. RefreshSubscriptions
 * then creates or removes watchers so that the subscriptions dictionary matches the directories
 * the service returns. Watcher events update a per-directory map of observed files and queue
 * ProcessSubscription, which adds those files onto the baseline totals, finalizes the item through
 * the service and passes the aggregate result through the base monitor's result processing.
 * Refresh and processing both hold the type state lock. The subscriptions dictionary is locked
 * around every enumeration or change of its entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using XPlatformServer;
using ServerManagerLibrary;
using XPlatformShared;
using ServerManagerWindowsLibrary;
using XPlatformWindowsShared;
using System.Collections.Concurrent;
using System.Windows.Forms;

namespace ServerManagerService
{
    /// <summary>
    /// Real-time variant of the directory size monitor: results come from watcher callbacks instead
    /// of a periodic full run.
    /// </summary>
    public class DirectorySizeMonitor : BaseServiceFunctionMonitor<DirectorySizeMonitorModel, DirectorySizeMonitorService>
    {
        #region Classes
        /// <summary>
        /// Holds the state of one watched directory: its configuration and masks, its watcher, its
        /// baseline item, and the files seen since watching began.
        /// </summary>
        public class DWData
        {
            #region Fields
            
            public DirectorySizeMonitorItemModel ItemModel;
            public Regex RegExMasks;
            public Regex RegExExclusionMasks;
            public string Directory;
            public FileSystemWatcher Watcher;
            public DirectorySizeMonitorItemResultModel BaselineRM;
            public bool IsBaselineProcessed;
            /// <summary>
            /// Keyed by full path. Entries are added only on Created events or on renames to a
            /// matching name, because Changed events update existing entries only. Their sizes are
            /// added on top of the baseline totals.
            /// </summary>
            public Dictionary<string, DWCBData> Files = new Dictionary<string, DWCBData>();
            #endregion
        }

        /// <summary>
        /// Last known size of one tracked file and the time that size was recorded.
        /// </summary>
        public class DWCBData
        {
            public DWCBData()
            {

            }
            #region Fields

            public ulong Size;
            /// <summary>
            /// Defaults to the construction time, and the Created branch relies on this when it
            /// adds a new entry.
            /// </summary>
            public DateTime DateTime = DateTime.Now;
            #endregion
        }
        #endregion

        #region Members
        /// <summary>
        /// State cast to its collection type. Its async lock serializes RefreshSubscriptions and
        /// ProcessSubscription.
        /// </summary>
        protected BaseCollectionMonitorStateDat typeState;
        /// <summary>
        /// Maps directory path to its subscription. It stays null until the first watcher is
        /// created.
        /// </summary>
        private Dictionary<string, DWData> subscriptions;
        /// <summary>
        /// Copy of the first full execution's result. While it is non-null, the baseline run is not
        /// repeated.
        /// </summary>
        private DirectorySizeMonitorResultModel baseLineRM;
        /// <summary>
        /// Non-null only while ProcessSubscription awaits ProcessResultAsync, so the action-data
        /// overrides can report just the item being processed.
        /// </summary>
        private DirectorySizeMonitorItemResultModel currentTriggeredIRM;
        /// <summary>
        /// Running aggregate result. Each directory's item is replaced in it as events are
        /// processed.
        /// </summary>
        private DirectorySizeMonitorResultModel rm;
        #endregion

        #region Constructors
        public DirectorySizeMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer) : 
            base(hostModel, template, startDateTime, observer)
        {
            // Throws InvalidCastException if the base state is not a
            // BaseCollectionMonitorStateDat.
            typeState = (BaseCollectionMonitorStateDat)State;
        }
        #endregion

        #region Methods
        protected override void InitializeService()
        {
            // The file system service shares the monitor's cancellation source, and the previous
            // state's result is passed in when one exists.
            FileSystemService fsService = new FileSystemService(Host, cts);
            SResultModel srm = MonitorsObject.Instance.GetState(Host, Template)?.SResultModel;
            service = new DirectorySizeMonitorService(null, Host, typeModel, srm, fsService, this, cts);

            // The service is assigned before base initialization runs, so it is already set at
            // that point.
            base.InitializeService();
        }

        public override void Refresh(DateTime now)
        {
            // Captured before base.Refresh, which may replace Template, so a configuration change
            // can be detected afterwards.
            TemplateModel prevTemplate = Template;

            base.Refresh(now);

            if (cts.Token.IsCancellationRequested)
            {
                return;
            }

            if (!this.RequiresSubscriptionThread)
            {
                return;
            }

            // A changed template stops the monitor instead of re-subscribing with the new
            // settings.
            if (!prevTemplate.Equals(Template))
            {
                LogToHistory(ResultState.OK, Resources.UPDATED + ": " + Resources.SHUTTING_DOWN);
                SignalStop();
                return;
            }

            // Not awaited; RefreshSubscriptions logs its own exceptions, so Refresh returns at
            // once.
            RefreshSubscriptions().FireAndForget();
        }

        protected override async Task InitializeSubscriptionThread()
        {
            await RefreshSubscriptions();
        }

        public override void SignalStop(object sender = null)
        {
            // Once the subscriptions are cleared, the next RefreshSubscriptions starts from an
            // empty set.
            base.SignalStop(sender);
            if(subscriptions == null)
            {
                return;
            }

            lock(subscriptions)
            {
                foreach (KeyValuePair<string, DWData> subscription in subscriptions)
                {
                    DWData dwData = subscription.Value;
                    // Raising is turned off before disposal so no callback starts from this
                    // watcher after shutdown.
                    dwData.Watcher.EnableRaisingEvents = false;
                    dwData.Watcher.Dispose();
                    Log(Level.Information, Resources.TEXT_LOG_MONITOR_WATCHER_SHUTDOWN.AppendKvp(Resources.DIRECTORY, dwData.Directory));
                }
                subscriptions.Clear();
                // Reports the last saved result as the state at the time the subscription thread
                // stopped.
                OnSubscriptionThreadStopped(State.SResultModel.ResultModel).FireAndForget();
            }
        }

        /// <summary>
        /// Builds the new aggregate result in three passes: keep items of directories already
        /// watched, subscribe new directories, and unsubscribe directories no longer returned.
        /// State is saved and clients are notified only when something changed.
        /// </summary>
        private async Task RefreshSubscriptions()
        {
            bool isLocked = false;
            try
            {
                // Watching is not done over SFTP. The error is logged and the method returns
                // before taking the lock, so isLocked stays false.
                if(Host.SftpClientModel.Enabled)
                {
                    Log(new Exception(Resources.TEMPLATE_DIRECTORY_SIZE_REAL_TIME_SFTP_ERROR));
                    return;
                }

                await typeState.LockAsync(cts.Token);
                // Set only after the lock is acquired, so the finally block never releases a lock
                // that cancellation prevented it from taking.
                isLocked = true;

                if (baseLineRM == null)  // This will run indefinitely so we need to baseline once
                {
                    // The flag is reset in the finally block, even if the baseline execution
                    // throws.
                    IsCalledFromSelf = true;
                    try
                    {
                        SResultModel srm = await ExecuteExAsync();
                        rm = (DirectorySizeMonitorResultModel)srm.ResultModel;
                    }
                    finally { IsCalledFromSelf = false; }
                    // Later rebuilds of rm do not replace this baseline.
                    baseLineRM = new DirectorySizeMonitorResultModel(rm);
                }

                // The previous result keeps the items of directories that are already watched,
                // while rm is rebuilt so that unlisted directories drop out of it.
                DirectorySizeMonitorResultModel updatedResult = rm;
                rm = new DirectorySizeMonitorResultModel();

                HashSet<string> directories = new HashSet<string>();
                foreach (string directory in service.GetDirectories())
                {
                    directories.Add(directory);
                    if(subscriptions != null)
                    {
                        lock (subscriptions)
                        {
                            // An existing subscription keeps its watcher and its last item result;
                            // nothing new is created for it.
                            if (subscriptions.ContainsKey(directory))
                            {
                                DirectorySizeMonitorItemResultModel irm =
                                updatedResult.Get(subscriptions[directory].ItemModel.Name)?.ResultModel as DirectorySizeMonitorItemResultModel;
                                if (irm != null)
                                {
                                    rm.Set(irm);
                                }
                                continue;
                            }
                        }
                    }

                    try
                    {
                        // A directory with no baseline entry starts from an empty baseline item.
                        DirectorySizeMonitorItemResultModel baselineIRM = 
                            (baseLineRM.GetResultItemModel(service.ItemModel.Name, directory) as DirectorySizeMonitorItemResultModel)
                            ?? new DirectorySizeMonitorItemResultModel(service.ItemModel.Name, directory);
                        
                        DWData dwData = new DWData()
                        {
                            ItemModel = service.ItemModel,
                            RegExMasks = service.RegExMasks,
                            RegExExclusionMasks = service.RegExExclusionMasks,
                            Directory = directory,
                            BaselineRM = baselineIRM,
                            Watcher = new FileSystemWatcher(directory)
                            {
                                InternalBufferSize = 65536,
                                IncludeSubdirectories = service.ItemModel.Recurse
                            }
                        };

                        dwData.Watcher.Changed += Watcher_Changed;
                        // Created and Deleted share the Changed handler, which branches on
                        // ChangeType.
                        dwData.Watcher.Created += Watcher_Changed;
                        dwData.Watcher.Deleted += Watcher_Changed;
                        dwData.Watcher.Renamed += Watcher_Renamed;
                        if (subscriptions == null)
                        {
                            // Created lazily on the first successful subscription, outside any
                            // lock.
                            subscriptions = new Dictionary<string, DWData>();
                        }
                        lock (subscriptions)
                        {
                            subscriptions.Add(directory, dwData);
                        }
                        // Events are enabled only after the entry is in the dictionary, because
                        // the handlers find their subscription by matching the sender.
                        dwData.Watcher.EnableRaisingEvents = true;

                        // A directory already in the baseline shows its baseline result; a new one
                        // shows OK with a running message until events arrive.
                        DirectorySizeMonitorItemResultModel irm = baseLineRM.GetResultItemModel(service.ItemModel.Name, directory) as DirectorySizeMonitorItemResultModel;
                        if(irm != null)
                        {
                            rm.Set(irm);
                        } 
                        else
                        {
                            rm.Set(new DirectorySizeMonitorItemResultModel(service.ItemModel.Name, directory, ResultState.OK, Resources.RUNNING));
                        }

                        // Marks the aggregate as changed so it is saved and published below.
                        service.IsRealTimeDirty = true;
                    }
                    catch (Exception ex)
                    {
                        Log(ex);
                        if (subscriptions != null)
                        {
                            lock (subscriptions)
                            {
                                RemoveWatcherSubscription(directory);
                            }
                        }
                        rm.Set(new DirectorySizeMonitorItemResultModel(service.ItemModel.Name, directory) { Exception = ex });
                        service.IsRealTimeDirty = true;
                    }
                }

                if(subscriptions != null)
                {
                    lock (subscriptions)
                    {
                        // See if any items where removed and unsubscribe.
                        List<string> removeDirectories = null;
                        foreach (KeyValuePair<string, DWData> kvp in subscriptions)
                        {
                            if (!directories.Contains(kvp.Key))
                            {
                                if (removeDirectories == null)
                                {
                                    removeDirectories = new List<string>();
                                }
                                removeDirectories.Add(kvp.Key);
                            }
                        }

                        if (removeDirectories != null)
                        {
                            foreach (string removeDirectory in removeDirectories)
                            {
                                RemoveWatcherSubscription(removeDirectory);
                                service.IsRealTimeDirty = true;
                            }
                        }
                    }
                }


                // Saving and notification happen only when a subscription was added, removed or
                // failed during this pass.
                if (service.IsRealTimeDirty)
                {
                    rm.SetState();
                    rm.EndTime = DateTime.Now;

                    SResultModel srm = new SResultModel(rm);
                    // An item exception takes the exception path, and the result is not saved
                    // here.
                    if (srm.ResultModel.Exception != null)
                    {
                        await ProcessExceptionAsync(srm, srm.ResultModel.Exception, true);
                    }
                    else
                    {
                        // A clean pass after the Recovering state logs recovery and fires the
                        // recovered actions before saving.
                        if (typeState.MonitorState == ResultState.Recovering)
                        {
                            LogToHistory(Level.Information, Resources.RECOVERED);
                            await FireRecoveredActions(srm);
                        }

                        SaveState(srm);
                        rm = new DirectorySizeMonitorResultModel(rm);
                    }
                    NotifyClientsStateUpdated();
                    service.IsRealTimeDirty = false;
                    srm = null;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, because callers run this method
                // fire-and-forget.
                Log(ex);
            }
            finally
            {
                if (isLocked)
                {
                    typeState.UnLock();
                }
            }
        }

        /// <summary>
        /// The caller must hold the subscriptions lock. An unknown directory is ignored.
        /// </summary>
        private void RemoveWatcherSubscription(string directory)
        {
            if (subscriptions.ContainsKey(directory))
            {
                DWData dwData = subscriptions[directory];
                dwData.Watcher.EnableRaisingEvents = false;
                dwData.Watcher.Dispose();
                subscriptions.Remove(directory);
            }
        }

        /// <summary>
        /// Runs on a watcher thread. It updates the Files map of the subscription that raised the
        /// event and then queues a recalculation.
        /// </summary>
        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (Canceled)
                {
                    return;
                }

                if (Logger.Instance.LogDebug)
                {
                    Log(Level.Debug, $"{e.FullPath} {e.ChangeType} {e.Name}");
                }

                FileInfo fi = new FileInfo(e.FullPath);
                lock (subscriptions)
                {
                    foreach (DWData dwData in subscriptions.Values)
                    {
                        // Several directories can be watched at once; only the subscription whose
                        // watcher raised this event is updated.
                        if (dwData.Watcher == sender)
                        {
                            // Files excluded by the masks cause no update and no recalculation.
                            if (service.IsTargetFile(dwData.ItemModel, dwData.Directory, dwData.RegExMasks, dwData.RegExExclusionMasks, fi.FullName))
                            {
                                switch (e.ChangeType)
                                {
                                    case WatcherChangeTypes.Changed:
                                        // The file may already be gone when the event is handled,
                                        // and then the event is dropped.
                                        if (!fi.Exists)
                                        {
                                            return;
                                        }
                                        // Changes to files not in Files, such as files present at
                                        // baseline, are ignored, so their baseline size stays as
                                        // it was.
                                        if (dwData.Files.ContainsKey(e.FullPath))
                                        {
                                            DWCBData dWCBData = dwData.Files[e.FullPath];
                                            dWCBData.Size = fi.GetLength();
                                            dWCBData.DateTime = DateTime.Now;
                                        }
                                        break;
                                    case WatcherChangeTypes.Created:
                                        if (!fi.Exists)
                                        {
                                            return;
                                        }
                                        if (dwData.Files.ContainsKey(e.FullPath))
                                        {
                                            DWCBData dWCBData = dwData.Files[e.FullPath];
                                            dWCBData.Size = fi.GetLength();
                                            dWCBData.DateTime = DateTime.Now;
                                        }
                                        else
                                        {
                                            dwData.Files.Add(e.FullPath, new DWCBData() { Size = fi.GetLength() });
                                        }
                                        break;
                                    // A tracked file is dropped from Files. Any other deletion is
                                    // treated as a baseline file: only the baseline file count is
                                    // decremented and the baseline size is left unchanged.
                                    case WatcherChangeTypes.Deleted:
                                        if (dwData.Files.ContainsKey(e.FullPath))
                                        {
                                            dwData.Files.Remove(e.FullPath);
                                        }
                                        else
                                        {
                                            dwData.BaselineRM.FileCount--;
                                        }
                                        break;
                                    default:
                                        // Other change types return without queuing a
                                        // recalculation.
                                        return;
                                }
                                // Queued on the thread pool so the handler never waits for the
                                // type state lock while it holds the subscriptions lock.
                                Task.Run(() => ProcessSubscription(dwData).FireAndForget());
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log(ex);
            }
        }

        /// <summary>
        /// A rename moves a tracked entry to its new path. Only the new name is checked against the
        /// masks.
        /// </summary>
        private void Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            try
            {
                if (Logger.Instance.LogDebug)
                {
                    Log(Level.Debug, $"{e.ChangeType}: {e.FullPath}, {e.OldFullPath}");
                }

                FileInfo fi = new FileInfo(e.FullPath);
                // If the renamed file no longer exists, the event is dropped and the old entry is
                // kept.
                if (!fi.Exists)
                {
                    return;
                }

                lock (subscriptions)
                {
                    foreach (DWData dwData in subscriptions.Values)
                    {
                        if (dwData.Watcher == sender)
                        {
                            if (dwData.Files.ContainsKey(e.OldFullPath))
                            {
                                // The old path is removed whatever the masks say, so renaming a
                                // tracked file to an excluded name stops counting it.
                                dwData.Files.Remove(e.OldFullPath);
                            }

                            if (service.IsTargetFile(dwData.ItemModel, dwData.Directory, dwData.RegExMasks, dwData.RegExExclusionMasks, fi.FullName))
                            {
                                if (dwData.Files.ContainsKey(e.FullPath))
                                {
                                    DWCBData dWCBData = dwData.Files[e.FullPath];
                                    dWCBData.Size = fi.GetLength();
                                    dWCBData.DateTime = DateTime.Now;
                                }
                                else
                                {
                                    dwData.Files.Add(e.FullPath, new DWCBData() { Size = fi.GetLength(), DateTime = DateTime.Now });
                                }
                            }
                            // Queued even when the new name does not match, so removing the old
                            // entry still updates the totals.
                            Task.Run(() => ProcessSubscription(dwData).FireAndForget());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        /// <summary>
        /// Recomputes one directory's item as its baseline plus its tracked files. For example, a
        /// baseline of 1000 bytes in 10 files plus tracked files of 200 and 50 bytes gives 1250
        /// bytes and 12 files.
        /// </summary>
        private async Task ProcessSubscription(DWData dwData)
        {
            // Acquired before the try block, so the finally block releases only a lock that was
            // taken.
            await typeState.LockAsync(cts.Token);
            try
            {
                DirectorySizeMonitorItemResultModel irm = new DirectorySizeMonitorItemResultModel(dwData.ItemModel.Name, dwData.Directory);
                // The watcher handlers change Files under this lock, so the totals are read from a
                // consistent map.
                lock (subscriptions)
                {
                    UInt64 size = dwData.BaselineRM.DirectorySize;
                    foreach (KeyValuePair<string, DWCBData> kvp in dwData.Files)
                    {
                        size += kvp.Value.Size;
                    }

                    irm.DirectorySize = size;
                    ulong fileCount = dwData.BaselineRM.FileCount;
                    irm.FileCount = fileCount + (ulong)dwData.Files.Count;
                    irm.DirectoryCount = dwData.BaselineRM.DirectoryCount;
                }

                // The service holds a single ItemModel, so it is set to this directory's model for
                // the finalize call and cleared in finally.
                service.ItemModel = dwData.ItemModel; 
                try
                {
                    service.FinalizeProcessFromManagementServer(dwData.Directory, null, irm);
                }
                finally
                {
                    service.ItemModel = null;
                }

                rm.Set(irm);
                rm.SetState();

                // Each item gets the current end time because items are updated one directory at a
                // time rather than in one full run.
                foreach (SResultModel savedSRM in rm.ResultItems)
                {
                    savedSRM.EndTime = DateTime.Now;  // Since each item should appear as though they were fully processed as this monitor does not run all at once.
                }

                // If we trigger, use the irm that was created to send updated results for reporting.
                try
                {
                    SResultModel srm = new SResultModel(rm);
                    // Cleared in finally, so only actions created during this ProcessResultAsync
                    // call use the single item.
                    currentTriggeredIRM = irm;
                    await ProcessResultAsync(srm);
                }
                catch (Exception ex)
                {
                    // On failure, the tracked files with their sizes and times are attached to the
                    // item before the exception is processed.
                    irm.FileNames = new List<Tuple<string, UInt64, DateTime>>();
                    lock (subscriptions)
                    {
                        foreach (KeyValuePair<string, DWCBData> kvp in dwData.Files)
                        {
                            irm.FileNames.Add(new Tuple<string, ulong, DateTime>(kvp.Key, kvp.Value.Size, kvp.Value.DateTime));
                        }
                    }

                    await ProcessExceptionAsync(new SResultModel(rm), ex, true);
                }
                finally
                {
                    currentTriggeredIRM = null;
                }

                rm = new DirectorySizeMonitorResultModel(rm);
                
                // Publishes the current saved state for this host and template after each
                // processed event.
                MonitorsObject.Instance.OnStateUpdated(new uint[] { this.Host.Id, Template.Id }, new MonitorStatusModel(false, State.SResultModel, null, null));
            }
            finally
            {
                typeState.UnLock();
            }
        }

        /// <summary>
        /// Uses the item being processed when there is one, otherwise the whole directory-size
        /// result, and otherwise the base behaviour.
        /// </summary>
        protected override MonitorActionData CreateTriggerActionData(SResultModel srm)
        {
            if(currentTriggeredIRM != null)
            {
                return new DirectorySizeMonitorActionData(ExecutableState.Triggered, Model, new SResultModel(currentTriggeredIRM));
            }
            if (srm.ResultModel is DirectorySizeMonitorResultModel)
            {
                return new DirectorySizeMonitorActionData(ExecutableState.Triggered, Model, srm);
            }
            return base.CreateTriggerActionData(srm);
        }

        /// <summary>
        /// Same selection as the trigger data, for the critical state.
        /// </summary>
        protected override MonitorActionData CreateCriticalActionData(SResultModel srm)
        {
            if (currentTriggeredIRM != null)
            {
                return new DirectorySizeMonitorActionData(ExecutableState.CriticalTriggered, Model, new SResultModel(currentTriggeredIRM));
            }
            if (srm.ResultModel is DirectorySizeMonitorResultModel)
            {
                return new DirectorySizeMonitorActionData(ExecutableState.CriticalTriggered, Model, srm);
            }
            return base.CreateCriticalActionData(srm);
        }

        /// <summary>
        /// Same selection as the trigger data, for recovery.
        /// </summary>
        protected override MonitorActionData CreateRecoveredActionData(SResultModel srm)
        {
            if (currentTriggeredIRM != null)
            {
                return new DirectorySizeMonitorActionData(ExecutableState.Recovered, Model, new SResultModel(currentTriggeredIRM));
            }
            if (srm.ResultModel is DirectorySizeMonitorResultModel)
            {
                return new DirectorySizeMonitorActionData(ExecutableState.Recovered, Model, srm);
            }
            return base.CreateRecoveredActionData(srm);
        }
        #endregion
    }
}
