/*
 * Watches directories in real time with one FileSystemWatcher per directory that GetDirectories
 * returns, and turns file events into monitor results and actions. Refresh either stops the
 * monitor when the template has changed or resyncs the watchers in the background.
 * RefreshSubscriptions matches the shared subscriptions dictionary to the current directory set
 * and publishes state only when something changed. Watcher handlers filter each event by mask and
 * change type, then queue ProcessSubscription on the thread pool, which builds an item result for
 * ProcessTrigger. The dictionary is guarded by locking on itself, while result and state changes
 * run under the typeState lock.
 */
using System;
using ServerManagerLibrary;
using System.Collections.Generic;

namespace ServerManagerService
{
    /// <summary>
    /// Event-driven variant of the directory function monitor: results come from watcher events,
    /// not from a scan pass.
    /// </summary>
    public class DirectoryWatcherMonitor :
        BaseDirectoryFunctionMonitor<
            ServerManagerLibrary.DirectoryWatcherMonitorModel,
            ServerManagerLibrary.DirectoryWatcherMonitorItemModel,
            ServerManagerLibrary.DirectoryWatcherMonitorResultModel,
            ServerManagerLibrary.DirectoryWatcherMonitorItemResultModel>
    {
        public DirectoryWatcherMonitor(ServerManagerLibrary.HostModel hostModel, ServerManagerLibrary.TemplateModel template, DateTime startDateTime, XPlatformShared.ISenderLogger observer) :
            base(hostModel, template, startDateTime, observer)
        {
        }
        public override ServerManagerLibrary.ResultTypes ResultType => ServerManagerLibrary.ResultTypes.DirectoryWatcher;
        /// <summary>
        /// Factory the base class uses to create an empty per-directory item result for a mask and
        /// directory.
        /// </summary>
        protected override ServerManagerLibrary.DirectoryWatcherMonitorItemResultModel CreateItemResultModel(string mask, string directory)
        {
            return new ServerManagerLibrary.DirectoryWatcherMonitorItemResultModel(mask, directory);
        }
        public override void Refresh(DateTime now)
        {
            // The template is captured before base.Refresh because the base call may replace
            // Template, and the comparison below needs both the old and the new value.
            ServerManagerLibrary.TemplateModel oldTemplate = Template;
            base.Refresh(now);

            // A cancelled monitor is being torn down, so its watchers are left alone.
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }
            if (!RequiresSubscriptionThread)
            {
                return;
            }
            // A changed template stops the monitor and disposes every watcher instead of adjusting
            // them in place; watchers only resync when the template is unchanged.
            if (!oldTemplate.Equals(Template))
            {
                LogToHistory(ServerManagerLibrary.ResultState.Normal, $"{ServerManagerLibrary.Resources.UPDATED}: {ServerManagerLibrary.Resources.SHUTTING_DOWN}");
                SignalStop();
            }
            else
            {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                // Not awaited, so Refresh returns before the watchers are resynced;
                // RefreshSubscriptions serialises itself with the typeState lock.
                RefreshSubscriptions().FireAndForget();
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            }
        }
        protected override async System.Threading.Tasks.Task InitializeSubscriptionThread()
        {
            // A fresh result model is set before the first sync, so previousRm inside
            // RefreshSubscriptions holds no stale items.
            ResultModel = new ServerManagerLibrary.DirectoryWatcherMonitorResultModel();
            await RefreshSubscriptions();
        }
        /// <summary>
        /// Runs base shutdown first, then tears down every watcher. Before the first successful
        /// subscription the dictionary is still null, so there is nothing to release.
        /// </summary>
        public override void SignalStop(object sender = null)
        {
            base.SignalStop(sender);
            if (subscriptions == null)
            {
                return;
            }
            lock (subscriptions)
            {
                foreach (KeyValuePair<string, DWData> kvp in subscriptions)
                {
                    DWData dwData = kvp.Value;
                    // Raising is switched off before Dispose so the watcher stops delivering
                    // events to the handlers during teardown.
                    dwData.Watcher.EnableRaisingEvents = false;
                    dwData.Watcher.Dispose();
                    Log(XPlatformShared.Level.Info, ServerManagerLibrary.Resources.TEXT_LOG_MONITOR_WATCHER_SHUTDOWN.AppendKvp(ServerManagerLibrary.Resources.DIRECTORY, dwData.Directory));
                }
                // Clearing the dictionary makes any later RefreshSubscriptions create new watchers
                // instead of reusing disposed ones.
                subscriptions.Clear();
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                // Reports the stop with the last saved state; it is not awaited, so the lock is
                // released without waiting for it.
                OnSubscriptionThreadStopped(State.SResultModel.ResultModel).FireAndForget();
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed

            }
        }
        #region Class: DWData
        /// <summary>
        /// Per-directory subscription record. The item model and regexes are copied when the
        /// watcher is created, so events are filtered by the settings in effect at that moment.
        /// </summary>
        public class DWData
        {
            public ServerManagerLibrary.DirectoryWatcherMonitorItemModel ItemModel;
            public System.Text.RegularExpressions.Regex RegExMasks;
            public System.Text.RegularExpressions.Regex RegExExclusionMasks;
            public string Directory;
            public System.IO.FileSystemWatcher Watcher;
        }
        #endregion
        #region File Subscriptions
        /// <summary>
        /// Keyed by directory path, created lazily on the first successful watcher, and used as its
        /// own lock object by every reader and writer.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, DWData> subscriptions;

        private async System.Threading.Tasks.Task RefreshSubscriptions()
        {
            // Real-time watching needs a local file system, so SFTP hosts only get a logged error
            // and no watchers.
            if (Host.SftpClientModel.Enabled)
            {
                Log(new Exception(ServerManagerLibrary.Resources.TEMPLATE_DIRECTORY_SIZE_REAL_TIME_SFTP_ERROR));
                return;
            }
            await typeState.LockAsync(cts.Token);
            try
            {
                // The previous result model is kept so that directories whose watcher survives
                // carry their last item result into the new model.
                ServerManagerLibrary.DirectoryWatcherMonitorResultModel previousRm = ResultModel;
                ResultModel = new ServerManagerLibrary.DirectoryWatcherMonitorResultModel();
                // Collects every directory seen in this pass; watchers for directories missing
                // from it are pruned after the loop.
                System.Collections.Generic.HashSet<string> directories = new();
                foreach (string directory in GetDirectories())
                {
                    directories.Add(directory);

                    if (subscriptions != null)
                    {
                        lock (subscriptions)
                        {
                            // An existing watcher is reused as is. Its prior item result, looked
                            // up by item name, is copied over, and `continue` skips creating a
                            // duplicate watcher.
                            if (subscriptions.ContainsKey(directory))
                            {
                                if (previousRm.Get(subscriptions[directory].ItemModel.Name) is ServerManagerLibrary.DirectoryWatcherMonitorItemResultModel irm)
                                {
                                    ResultModel.Set(irm);
                                }
                                continue;
                            }
                        }
                    }
                    try
                    {
                        // Each watcher gets a 64 KB internal buffer and follows subdirectories
                        // only when the item's Recurse is set.
                        var dwData = new DWData
                        {
                            ItemModel = ItemModel,
                            RegExMasks = RegExMasks,
                            RegExExclusionMasks = RegExExclusionMasks,
                            Directory = directory,
                            Watcher = new System.IO.FileSystemWatcher(directory)
                            {
                                InternalBufferSize = 65536,
                                IncludeSubdirectories = ItemModel.Recurse,
                                NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.CreationTime | System.IO.NotifyFilters.Size | System.IO.NotifyFilters.Attributes | System.IO.NotifyFilters.CreationTime | System.IO.NotifyFilters.LastAccess | System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.Security
                            }
                        };
                        // Handlers are attached only for the selected event kinds; Changed,
                        // Created and Deleted share one handler, which sorts them by ChangeType.
                        if (ItemModel.WatchChange)
                        {
                            dwData.Watcher.Changed += Watcher_Changed;
                        }
                        if (ItemModel.WatchCreated)
                        {
                            dwData.Watcher.Created += Watcher_Changed;
                        }
                        if (ItemModel.WatchDeleted)
                        {
                            dwData.Watcher.Deleted += Watcher_Changed;
                        }
                        if (ItemModel.WatchRenamed)
                        {
                            dwData.Watcher.Renamed += Watcher_Renamed;
                        }
                        // The dictionary is added to before events are enabled, so the first
                        // event's lookup in the handler finds this entry.
                        subscriptions ??= new System.Collections.Generic.Dictionary<string, DWData>();
                        lock (subscriptions)
                        {
                            subscriptions.Add(directory, dwData);
                        }
                        dwData.Watcher.EnableRaisingEvents = true;
                        // A directory with a working watcher is recorded as Normal and running,
                        // and the dirty flag makes the pass publish state.
                        ResultModel.Set(new ServerManagerLibrary.DirectoryWatcherMonitorItemResultModel(ItemModel.Name, directory, ServerManagerLibrary.ResultState.Normal, ServerManagerLibrary.Resources.RUNNING));
                        IsRealTimeDirty = true;
                    }
                    catch (Exception ex)
                    {
                        // For example, a directory that does not exist makes the watcher
                        // constructor throw. Any entry already added is removed, and the item
                        // result carries the exception instead.
                        Log(ex);
                        if (subscriptions != null)
                        {
                            lock (subscriptions)
                            {
                                RemoveWatcherSubscription(directory);
                            }
                        }
                        ResultModel.Set(new ServerManagerLibrary.DirectoryWatcherMonitorItemResultModel(ItemModel.Name, directory) { Exception = ex });
                        IsRealTimeDirty = true;
                    }
                }
                // Keys are gathered into a list first because entries cannot be removed from a
                // Dictionary while it is being enumerated.
                if (subscriptions != null)
                {
                    lock (subscriptions)
                    {
                        System.Collections.Generic.List<string> rm = null;
                        foreach (KeyValuePair<string, DWData> kvp in subscriptions)
                        {
                            if (!directories.Contains(kvp.Key))
                            {
                                rm ??= new();
                                rm.Add(kvp.Key);
                            }
                        }
                        if (rm != null)
                        {
                            foreach (string rmDirectory in rm)
                            {
                                RemoveWatcherSubscription(rmDirectory);
                                IsRealTimeDirty = true;
                            }
                        }
                    }
                }
                // State is saved and broadcast only when this pass added, failed or removed a
                // watcher; a pass that changed nothing is silent.
                if (IsRealTimeDirty == true)
                {
                    // SetState rolls the item states up into the overall state before the model is
                    // wrapped and saved.
                    ResultModel.SetState();
                    ResultModel.EndTime = DateTime.Now;
                    var srm = new ServerManagerLibrary.SResultModel(ResultModel);
                    if (ResultModel.Exception != null)
                    {
                        await ProcessExceptionAsync(srm, ResultModel.Exception);
                    }
                    else
                    {
                        // Going from Critical to a state with no exception counts as a recovery,
                        // which is logged and fires the recovered actions before the state is
                        // saved.
                        if (typeState.MonitorState == ServerManagerLibrary.ResultState.Critical)
                        {
                            LogToHistory(XPlatformShared.Level.Info, ServerManagerLibrary.Resources.RECOVERED);
                            await FireRecoveredActions(srm);
                        }
                        SaveState(srm, false);
                        ResultModel = new ServerManagerLibrary.DirectoryWatcherMonitorResultModel(ResultModel);//clear exceptions (previous exceptions refer to a different state).
                    }
                    NotifyClientsStateUpdated();
                    IsRealTimeDirty = false;
                }
            }
            finally
            {
                // The lock is released on every path, including exceptions thrown by exception or
                // recovery processing.
                typeState.UnLock();
            }
        }
        /// <summary>
        /// Callers must hold the subscriptions lock. A directory with no entry is ignored, so a
        /// failed watcher creation can call this safely.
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
        /// Turns a change, create or delete event into an item result whose metadata carries the
        /// change type and full path.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessSubscription(DWData dwData, System.IO.FileSystemEventArgs e)
        {
            var irm = new ServerManagerLibrary.DirectoryWatcherMonitorItemResultModel(dwData.ItemModel.Name, dwData.Directory)
            {
                ChangeType = e.ChangeType,
                TargetPath = e.FullPath,
                MetaData = new System.Collections.Generic.Dictionary<string, object>() { { ServerManagerLibrary.Resources.CHANGE_TYPE, e.ChangeType }, { ServerManagerLibrary.Resources.TEMPLATE_DIRECTORY_WATCHER_PATH, e.FullPath } }
            };
            await ProcessTrigger(dwData, irm);
        }
        /// <summary>
        /// Same as the overload above for renames, plus the old path in both the result and its
        /// metadata.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessSubscription(DWData dwData, System.IO.RenamedEventArgs e)
        {
            var irm = new ServerManagerLibrary.DirectoryWatcherMonitorItemResultModel(dwData.ItemModel.Name, dwData.Directory)
            {
                ChangeType = e.ChangeType,
                TargetPath = e.FullPath,
                OldPath = e.OldFullPath,
                MetaData = new System.Collections.Generic.Dictionary<string, object> { { ServerManagerLibrary.Resources.CHANGE_TYPE, e.ChangeType }, { ServerManagerLibrary.Resources.TEMPLATE_DIRECTORY_WATCHER_PATH, e.FullPath }, { ServerManagerLibrary.Resources.TEMPLATE_DIRECTORY_WATCHER_OLD_PATH, e.OldFullPath } }
            };
            await ProcessTrigger(dwData, irm);
        }
        /// <summary>
        /// Handles one event in one of two ways. With SetState, the event changes the monitor's own
        /// state under the typeState lock. Without it, the event is only logged to history and
        /// fires the trigger actions.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessTrigger(DWData dwData, ServerManagerLibrary.DirectoryWatcherMonitorItemResultModel irm)
        {
            Exception exToProcess = null;
            ServerManagerLibrary.SResultModel srm = new ServerManagerLibrary.SResultModel(irm);
            if (dwData.ItemModel.SetState)
            {
                await typeState.LockAsync(cts.Token);
                try
                {
                    // The event is recorded as an exception built from the display message, at the
                    // state mapped from the item's trigger level, so the aggregate state reflects
                    // it.
                    irm.Exception = new(irm.DisplayMessage);
                    irm.State = ServerManagerLibrary.MonitorStatesHelper.Map(dwData.ItemModel.TriggerLevelType);
                    ResultModel.Set(irm);
                    ResultModel.SetState();
                    // Every item gets the same end time, so the saved snapshot is consistent.
                    foreach (ServerManagerLibrary.SResultModel rm in ResultModel.ResultItems)
                    {
                        rm.EndTime = DateTime.Now;
                    }
                    try
                    {
                        try
                        {
                            ServerManagerLibrary.SResultModel typeSRM = new ServerManagerLibrary.SResultModel(ResultModel);
                            // While this is set, the action-data factories below build actions
                            // from this single triggering item, not from the whole result model;
                            // the finally clears it even when processing throws.
                            currentTriggeredIRM = irm;
                            await ProcessResultAsync(typeSRM, true);//condition on state and save history)
                        }
                        catch (Exception ex)
                        {
                            exToProcess = ex;
                        }
                        // An error from ProcessResultAsync is handled after the inner try so it
                        // goes through normal exception processing instead of escaping the lock.
                        if (exToProcess != null)
                        {
                            await ProcessExceptionAsync(new ServerManagerLibrary.SResultModel(ResultModel), exToProcess);
                        }
                    }
                    finally
                    {
                        currentTriggeredIRM = null;
                    }

                    ResultModel = new ServerManagerLibrary.DirectoryWatcherMonitorResultModel(ResultModel);//clear exceptions (previous exceptions refer to a different state).
                    // Clients of this host and template are sent the updated state after the
                    // exceptions have been cleared from the live model.
                    MonitorsObject.Instance.OnStateUpdated([Host.Id, Template.Id], new ServerManagerLibrary.MonitorStatusModel(false, State.SResultModel));
                }
                finally
                {
                    typeState.UnLock();
                }
            }
            else
            {
                // Without SetState the event is a zero-duration Normal entry: saved to history,
                // sent to clients and firing trigger actions, all without the typeState lock.
                irm.State = ServerManagerLibrary.ResultState.Normal;
                irm.EndTime = irm.StartTime;
                SaveToHistory(srm);
                NotifyClients(srm);
                await FireTriggerActions(srm);
            }
        }
        /// <summary>
        /// Runs on the watcher's event thread and only sorts the event; the work is queued
        /// elsewhere so the watcher is not blocked.
        /// </summary>
        private void Watcher_Changed(object sender, System.IO.FileSystemEventArgs e)
        {
            try
            {
                if (XPlatformShared.Logger.Instance.LogDebug)
                {
                    Log(XPlatformShared.Level.Debug, string.Format("{0} {1} {2}", e.FullPath, e.ChangeType, e.Name));
                }
                System.IO.FileInfo fi = new(e.FullPath);
                lock (subscriptions)
                {
                    foreach (DWData dwData in subscriptions.Values)
                    {
                        // Only the subscription whose watcher raised the event, and whose masks
                        // accept the path, handles it.
                        if (dwData.Watcher == sender && IsTargetFile(dwData.ItemModel, dwData.Directory, dwData.RegExMasks, dwData.RegExExclusionMasks, fi.FullName))
                        {
                            switch (e.ChangeType)
                            {
                                case System.IO.WatcherChangeTypes.Changed:
                                    // FileInfo.Exists is false for directories and for files
                                    // already gone, so such change or create events end the
                                    // handler.
                                    if (!fi.Exists) { return; }
                                    // The handler is shared, so the change type is checked against
                                    // the item model captured in this subscription.
                                    if (!dwData.ItemModel.WatchChange) { continue; }
                                    break;
                                case System.IO.WatcherChangeTypes.Created:
                                    if (!fi.Exists) { return; }
                                    if (!dwData.ItemModel.WatchCreated) { continue; }
                                    break;
                                case System.IO.WatcherChangeTypes.Deleted:
                                    if (!dwData.ItemModel.WatchDeleted) { continue; }
                                    break;
                                // Any other change type ends the handler without processing.
                                default:
                                    return;
                            }
                            // Processing is queued on the thread pool so it never runs while the
                            // subscriptions lock is held or on the watcher's thread.
                            _ = System.Threading.Tasks.Task.Run(() =>
                            {
                                ProcessSubscription(dwData, e).FireAndForget();
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here and not passed back to the watcher that raised the event.
                Log(ex);
            }
        }
        private void Watcher_Renamed(object sender, System.IO.RenamedEventArgs e)
        {
            try
            {
                if (XPlatformShared.Logger.Instance.LogDebug)
                {
                    Log(XPlatformShared.Level.Debug, string.Format("{0}: {1}, {2}", e.ChangeType, e.FullPath, e.OldFullPath));
                }
                System.IO.FileInfo fi = new System.IO.FileInfo(e.FullPath);
                // A rename is processed only when its new path is an existing file; renamed
                // directories and files already moved away are ignored.
                if (!fi.Exists)
                {
                    return;
                }
                lock (subscriptions)
                {
                    foreach (DWData dwData in subscriptions.Values)
                    {
                        // The rename flag, the raising watcher and the masks applied to the new
                        // path must all match before the event is queued.
                        if (dwData.ItemModel.WatchRenamed && dwData.Watcher == sender && IsTargetFile(dwData.ItemModel, dwData.Directory, dwData.RegExMasks, dwData.RegExExclusionMasks, fi.FullName))
                        {
                            _ = System.Threading.Tasks.Task.Run(() =>
                            {
                                ProcessSubscription(dwData, e).FireAndForget();
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }
        #endregion
        #region Abstract Methods From BaseDirectoryFunctionMonitor
        protected override void FinalizeProcess(string directory, string depth, ServerManagerLibrary.DirectoryWatcherMonitorItemResultModel result)
        {
        }

        /// <summary>
        /// Set only while ProcessTrigger runs ProcessResultAsync, so the factories below can see
        /// which event caused the trigger.
        /// </summary>
        ServerManagerLibrary.DirectoryWatcherMonitorItemResultModel currentTriggeredIRM = null;
        /// <summary>
        /// Order of choice: the single triggering item if there is one, then any whole
        /// directory-watcher result, else the base behaviour.
        /// </summary>
        protected override MonitorActionData CreateTriggerActionData(ServerManagerLibrary.SResultModel srm)
        {
            if (currentTriggeredIRM != null)
            {
                return new DirectoryWatcherMonitorActionData(ExecutableState.Triggered, Model, new ServerManagerLibrary.SResultModel(currentTriggeredIRM));
            }
            if (srm.ResultModel is ServerManagerLibrary.DirectoryWatcherMonitorResultModel)
            {
                return new DirectoryWatcherMonitorActionData(ExecutableState.Triggered, Model, srm);
            }
            return base.CreateTriggerActionData(srm);
        }
        /// <summary>
        /// Same order of choice as the trigger factory, for actions raised when the state turns
        /// critical.
        /// </summary>
        protected override MonitorActionData CreateCriticalActionData(ServerManagerLibrary.SResultModel srm)
        {
            if (currentTriggeredIRM != null)
            {
                return new DirectoryWatcherMonitorActionData(ExecutableState.CriticalTriggered, Model, new ServerManagerLibrary.SResultModel(currentTriggeredIRM));
            }
            if (srm.ResultModel is ServerManagerLibrary.DirectoryWatcherMonitorResultModel)
            {
                return new DirectoryWatcherMonitorActionData(ExecutableState.CriticalTriggered, Model, srm);
            }
            return base.CreateCriticalActionData(srm);
        }
        #endregion
    }
}
