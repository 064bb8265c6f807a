/*
 * Backs up, clears and post-processes event logs on a monitored host, and records one keyed result
 * per log inside a collection result. A run either walks every configured log (ExecuteFunctionEx)
 * or handles only the single collectionItem (ExecuteFunctionItemEx). Both take the shared
 * typeState lock first and release it in finally, so a second concurrent run fails with
 * ALREADY_RUNNING. BackupLog does the per-log work: optional consolidation before clearing, then
 * backup or clear, then compression, encryption and signing, then a move to a UNC target and
 * pruning of old files. SaveFile pushes an already downloaded archive through the same steps, and
 * the first output directory is handed to completion actions as {SOURCE}.
 */
extern alias eventing;
using System;
using System.Collections.Generic;
using eventing::System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;
using XPlatformShared.IO;
using XPlatformWindowsShared.IO;

namespace ServerManagerService
{
    public class EventLogBackupMonitor : BaseFunctionMonitor
    {
        /// <summary>
        /// Assigned in Initialize, not in the constructor, so both execution paths and the state's
        /// item list depend on Initialize having run first.
        /// </summary>
        private EventLogBackupModel typeModel;
        /// <summary>
        /// Set to true by ExecuteFunctionItemEx and never reset, so from then on BackupLog skips
        /// consolidation for every log handled by this instance.
        /// </summary>
        private bool calledItemModelExternally;
        /// <summary>
        /// Filled only once, from the directory of the first file produced; later logs written to
        /// other directories leave it unchanged.
        /// </summary>
        private string outputPath;
        /// <summary>
        /// The constructor casts the base State, so this monitor only works when its state object
        /// is an EventLogBackupStateDat.
        /// </summary>
        private readonly EventLogBackupStateDat typeState;

        public EventLogBackupMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer) : base(hostModel, template, startDateTime, observer)
        {
            typeState = (EventLogBackupStateDat)State;
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            // The template's TypeModel must be a LogBackupModel wrapping an EventLogBackupModel,
            // or this cast throws.
            typeModel = (EventLogBackupModel)((LogBackupModel)Template.TypeModel).TypeModel;
        }

        public override bool RequiresManagementScope
        {
            get { return true; }
        }


        public override ResultTypes ResultType
        {
            get { return ResultTypes.EventLogBackup; }
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            // A null collectionItem means a full run over all configured logs; otherwise only that
            // one item is processed.
            return collectionItem == null ? await ExecuteFunctionEx() : await ExecuteFunctionItemEx();
        }

        private async Task<SResultModel> ExecuteFunctionEx()
        {
            var srm = new SResultModel(ResultType);
            var rm = (BaseCollectionResultModel)srm.ResultModel;
            // The lock is taken before the try, so a failed attempt never reaches UnLock in
            // finally.
            if (!await typeState.LockAsync())
            {
                throw new Exception(Resources.ALREADY_RUNNING);
            }

            try
            {
                foreach (var itemModel in typeModel.ItemModels)
                {
                    try
                    {
                        // Cancellation is checked before each log; logs already handled keep their
                        // results and SetState still runs on the partial set.
                        if (Canceled)
                        {
                            break;
                        }

                        // BackupLog records its own failures in the returned item, so only the
                        // not-found exceptions it rethrows under IgnoreNotFoundErrors reach the
                        // catches below, which leave that log out of the result entirely.
                        var irm = await BackupLog(itemModel);
                        rm.Set(new SResultModel(irm));

                    }
                    catch (EventLogNotFoundException)
                    {
                    }
                    catch (KeyNotFoundException)
                    {
                    }
                }

                rm.SetState();
                Log(Level.Info, srm.DisplayMessage);


            }
            finally
            {
                typeState.UnLock();
            }

            return srm;
        }

        private async Task<SResultModel> ExecuteFunctionItemEx()
        {
            if (!await typeState.LockAsync())
            {
                throw new Exception(Resources.ALREADY_RUNNING);
            }

            try
            {
                calledItemModelExternally = true;
                // The collection item must be an EventLogBackupItemModel. Not-found exceptions
                // rethrown by BackupLog are not caught on this path and reach the caller.
                var itemModel = (EventLogBackupItemModel)collectionItem;

                var irm = await BackupLog(itemModel);

                // The new item result is set into the last stored collection result when there is
                // one, and a fresh collection result is used otherwise.
                var rm = typeState.SResultModel.ResultModel as BaseCollectionResultModel ??
                         (BaseCollectionResultModel)(new SResultModel(ResultType)).ResultModel;

                rm.Set(new SResultModel(irm));
                rm.Message = null;
                rm.SetState();

                return new SResultModel(rm);
            }
            finally
            {
                typeState.UnLock();
            }
        }

        private async Task<BaseKeyResultModel> BackupLog(EventLogBackupItemModel itemModel)
        {
            var frm = new BaseKeyResultModel(itemModel.Name);

            try
            {
                ConnectToManagementScope();

                // Stays true unless a consolidation ran and ended in Failure; in that case the log
                // is only backed up below and not cleared.
                var updateWithConsolidationConsoled = true;
                if (itemModel.Clear && !calledItemModelExternally)
                {
                    // Looks up an active consolidation template for the same host and log name;
                    // nestedItemModel receives that template's matching item.
                    var consolidationTemplateModel = HostsObject.Instance.GetActiveEventLogTemplateModel<EventLogConsolidationItemModel>(Host, TemplateTypes.EventLogConsolidation, itemModel.Name, itemModel.IsApplicationLog, out var nestedItemModel);
                    if (consolidationTemplateModel != null)
                    {
                        Log(Level.Info, Resources.LOG_BACKUP_MONITOR_DOWNLOAD, itemModel);
                        try
                        {
                            updateWithConsolidationConsoled = await Consolidate(consolidationTemplateModel, nestedItemModel);
                        }
                        catch (Exception ex)
                        {
                            // Any consolidation error aborts this log; the wrapped exception is
                            // caught at the end of this method and stored in frm.
                            throw Resources.LOG_BACKUP_MONITOR_DOWNLOAD_ERROR.Create(Resources.ERROR, ex.Message);
                        }
                    }
                }

                if (itemModel.Backup)
                {
                    var isRemote = false;
                    var remoteFileName = BackupLogFileNameReplacementTagEx.ReplaceTags(Host.Name, itemModel.Name, itemModel.DirectoryName);
                    var remoteFi = new FileInfo(remoteFileName);
                    string tempFileName;
                    string tempPath = null;
                    // UNC targets are first written into a unique temp directory and moved later,
                    // while local targets are written directly to the resolved name.
                    if (itemModel.DirectoryName.StartsWith(@"\\"))
                    {
                        isRemote = true;
                        tempPath = XFile.GetUniqueTempPath();
                        tempFileName = Path.Combine(tempPath, remoteFi.Name);
                    }
                    else
                    {
                        tempFileName = remoteFileName;
                    }

                    string fileName = null;

                    if (itemModel.Clear && updateWithConsolidationConsoled)
                    {
                        Log(Level.Secondary, "Backing up and clearing...", itemModel);
                    }
                    else
                    {
                        Log(Level.Secondary, "Backing up...", itemModel);

                    }

                    if (itemModel.Clear && updateWithConsolidationConsoled)
                    {
                        // The returned name is used from here on, as it may differ from
                        // tempFileName.
                        fileName =
                            RemoteEventLogManager.Clear(ManagementScope, Host, itemModel, tempFileName, logger);
                    }
                    else
                    {
                        fileName =
                            RemoteEventLogManager.BackUp(ManagementScope, Host, itemModel, tempFileName, logger);
                    }
                    if (itemModel.Compress)
                    {
                        // When compressing, encryption is done through the zip password, so the
                        // separate Encrypt step is skipped.
                        var password = itemModel.Encrypt ? itemModel.EncryptKey : null;
                        var fn = ZipUtil.Compress(fileName, password);
                        XFile.Delete(fileName);
                        fileName = fn;
                    }
                    else
                    {
                        fileName = Encrypt(itemModel, fileName);
                    }

                    // Signing runs last, on whatever file the previous steps produced. Each step
                    // deletes its input file, so only the final file is left.
                    fileName = Sign(itemModel, fileName);

                    if (isRemote)
                    {
                        //Rename file after compressing/encrypting/signing
                        var o = BackupLogFileNameReplacementTagEx.ReplaceTags(Host.Name, itemModel.Name, itemModel.DirectoryName);
                        var fi2 = new FileInfo(fileName);
                        // The directory comes from the resolved target and the file name from the
                        // processed temp file, so names added by zipping or signing are kept. For
                        // example, if the target resolves to \\srv\share\App.evtx and processing
                        // produced App.evtx.zip, the destination is \\srv\share\App.evtx.zip.
                        var n = Path.Combine(new FileInfo(o).Directory.FullName, fi2.Name);
                        var fi = new FileInfo(n);
                        Log(Level.Secondary, Resources.TEMPLATE_EVENT_OG_BACKUP_UPLOADING.AppendKvps(new Dictionary<string, object> { { Resources.PATH_LOCAL, fileName }, { Resources.PATH_REMOTE, n } }));

                        if (!fi.Directory.Exists)
                        {
                            try
                            {
                                Directory.CreateDirectory(fi.Directory.FullName);
                            }
                            catch (Exception ex)
                            {
                                throw new Exception(Resources.ERROR_UNABLE_TO_CREATE_DIRECTORY.AppendKvps(new Dictionary<string, object> { { Resources.PATH, fi.Directory.FullName }, { Resources.ERROR, ex.Message } }));
                            }
                        }
                        File.Move(fileName, n); //really path is remote, not local
                        // Removes the whole unique temp directory once the file has left it.
                        XPath.Delete(tempPath);

                        Log(Level.Info, Resources.TEMPLATE_EVENT_LOG_BACKUP_UPLOAD_COMPLETE.AppendKvps(new Dictionary<string, object> { { Resources.PATH_LOCAL, fileName }, { Resources.PATH_REMOTE, n } }));
                        fileName = n;
                    }

                    if (outputPath == null)
                    {
                        outputPath = new FileInfo(fileName).Directory.FullName;
                    }

                    // Pruning runs on the whole target directory, not only on files from this log.
                    DeleteOldBackups(itemModel, fileName);
                    frm.Message = Resources.LOG_BACKUP_MONITOR_SUCCESS.AppendKvp(Resources.FILE, fileName);
                }
                else
                {
                    // With Backup off, the log is cleared without writing a backup file, and
                    // outputPath is not touched.
                    RemoteEventLogManager.Clear(ManagementScope, Host, itemModel, null, logger);
                    frm.Message = Resources.EVENT_LOG_BACKUP_MONITOR_CLEAR_SUCCESS;
                }

                Log(Level.Info, frm.Message, itemModel);
            }
            catch (Exception ex)
            {
                // Not-found errors are rethrown only when IgnoreNotFoundErrors is set, so the
                // caller can skip the log; every other error becomes a failed item result.
                if (ex is KeyNotFoundException && typeModel.IgnoreNotFoundErrors)
                {
                    throw;
                }

                if (ex is EventLogNotFoundException && typeModel.IgnoreNotFoundErrors)
                {
                    throw;
                }
                // The inner exception is preferred because wrapped errors carry the useful message
                // there.
                frm.Exception = ex.InnerException ?? ex;
                // The stack trace is logged only when debug logging is on.
                if (Logger.Instance.LogDebug)
                {
                    Log(Level.Error, $"{itemModel}: {frm.Exception.Message}\r\n{frm.Exception.StackTrace}");
                }
                else
                {
                    Log(Level.Error, frm.Exception.Message, itemModel);
                }
            }

            return frm;
        }

        private async Task<bool> Consolidate(TemplateModel consolidationTemplateModel, EventLogConsolidationItemModel itemModel)
        {
            // A separate consolidation monitor is registered as a dependent and awaited for just
            // this item. Only a Failure result returns false; any other state returns true.
            var monitor = new EventLogConsolidationMonitor(Host, consolidationTemplateModel, DateTime.Now, logger);
            ManagerObject.Instance.AddDependentMonitor(monitor);
            await monitor.ExecuteAsync(itemModel);
            if (monitor.GetLastResultModel().State == ResultState.Failure)
            {
                return false;
            }

            return true;
        }

        private string Encrypt(EventLogBackupItemModel itemModel, string outputFileName)
        {
            // Encryption needs both the flag and a non-empty key; otherwise the path comes back
            // unchanged and no file is touched.
            if (itemModel.Encrypt && !string.IsNullOrEmpty(itemModel.EncryptKey))
            {
                var fn = CryptographyHelper.Encrypt(outputFileName, itemModel.EncryptKey);
                XFile.Delete(outputFileName);
                outputFileName = fn; 
            }

            return outputFileName;
        }

        private string Sign(EventLogBackupItemModel itemModel, string outputFileName)
        {
            // Signing needs both the flag and a certificate. Failures are wrapped in
            // LOG_BACKUP_MONITOR_SIQN_ERROR, so BackupLog records them as item errors.
            if (itemModel.Sign && !string.IsNullOrEmpty(itemModel.SignCertificate))
            {
                try
                {
                    var fn = SignFileUtil.Sign(itemModel.SignCertificate, itemModel.SignCertificatePassword, outputFileName);
                    XFile.Delete(outputFileName);
                    outputFileName = fn;
                }
                catch (Exception ex)
                {
                    throw Resources.LOG_BACKUP_MONITOR_SIQN_ERROR.Create(Resources.ERROR, ex.Message);
                }
            }

            return outputFileName;
        }
    
        private void DeleteOldBackups(EventLogBackupItemModel itemModel, string outputFileName)
        {
            // Skips pruning when there is no file name or deletion of old files is not enabled for
            // the item.
            if (outputFileName != null && itemModel.TargetDeleteFiles)
            {
                var fi = new FileInfo(outputFileName);
                DeleteFiles(fi.Directory, itemModel);
            }
        } 

        private void DeleteFiles(DirectoryInfo di, EventLogBackupItemModel itemModel)
        {
            // Files whose LastWriteTime is earlier than the cutoff computed from TargetMaxDays are
            // deleted. Only the top level of the directory is scanned.
            var minDateTime = itemModel.TargetMaxDays.GetMinimumTicks();
            foreach (var fi in di.GetFiles())
            {
                if (fi.LastWriteTime < minDateTime)
                {
                    XFile.Delete(fi.FullName);
                }
            }
        }

        /// <summary>
        /// Processes an archive delivered from elsewhere as if it were a backup of itemModel: the
        /// monitor is registered, the lock taken, the file converted to match the item's Compress
        /// and Encrypt settings, moved to the target, then encrypted, signed and pruned like
        /// BackupLog output. The outer finally reports the running state and completes the monitor
        /// even when the lock could not be taken.
        /// </summary>
        public async Task SaveFile(EventLogBackupItemModel itemModel, FileInfo fi, string fileName)
        {
            ManagerObject.Instance.AddMonitor(this);
            try
            {
                // The lock sits inside the outer try, so an ALREADY_RUNNING failure still reaches
                // Complete.
                if (!await typeState.LockAsync())
                {
                    throw new Exception(Resources.ALREADY_RUNNING);
                }

                try
                {
                    var srm = typeState.SResultModel;
                    var rm = srm.ResultModel as BaseCollectionResultModel;
                    // Continues from a copy of the stored collection result when one exists;
                    // otherwise it starts a new one.
                    srm = rm == null ? new SResultModel(ResultType) : new SResultModel(srm);
                    rm = (BaseCollectionResultModel)srm.ResultModel;
                    rm.StartTime = DateTime.Now;
                    var m = new BaseKeyResultModel(itemModel.Name);
                    // The incoming file is renamed with a .zip suffix before ZipUtil handles it.
                    var fn = fi.FullName + ".zip";
                    try
                    {
                        XFile.Move(fi.FullName, fn, true);
                        var fi2 = fn;
                        var n = BackupLogFileNameReplacementTagEx.ReplaceTags(Host.Name, itemModel.Name, itemModel.DirectoryName);
                        // Three cases: without Compress the archive is unpacked to the raw file;
                        // with Compress and Encrypt it is unpacked and zipped again with
                        // EncryptKey; with Compress only, the zip is kept as it is.
                        if (!itemModel.Compress)
                        {
                            var o = ZipUtil.Decompress(fi2, null);
                            XFile.Delete(fi2);
                            fi2 = o;
                        }
                        else if (itemModel.Encrypt)
                        {
                            var o = ZipUtil.Decompress(fi2, null);
                            XFile.Delete(fi2);
                            var z = ZipUtil.Compress(o, itemModel.EncryptKey);
                            XFile.Delete(o);
                            fi2 = z;
                        }

                        // The target is the resolved template path plus the processed file's
                        // extension. For example, D:\Logs\App with a processed file x.zip gives
                        // D:\Logs\App.zip.
                        n = n + new FileInfo(fi2).Extension;
                        var di = new FileInfo(n);
                        if (!di.Directory.Exists)
                        {
                            di.Directory.Create();
                        }
                        
                        XFile.Move(fi2, n, true);
                        fi2 = n;
                        // Only uncompressed output goes through Encrypt, because compressed output
                        // already carries the zip password.
                        if (!itemModel.Compress)
                        {
                            fi2 = Encrypt(itemModel, fi2);
                        }
                        fi2 = Sign(itemModel, fi2);

                        if (outputPath == null)
                        {
                            outputPath = new FileInfo(fi2).Directory.FullName;
                        }

                        DeleteOldBackups(itemModel, fi2);
                        m.Message = Resources.LOG_BACKUP_MONITOR_SUCCESS.AppendKvp(Resources.FILE, fi2);
                        var m2 = new SResultModel(m);
                        rm.Set(m2);
                        rm.Message = null;
                        rm.SetState();
                        srm = new SResultModel(rm);

                        // The merged collection result and the new item result are passed to
                        // ProcessResultAsync.
                        await ProcessResultAsync(srm, true, m2);
                    }
                    catch (Exception ex)
                    {
                        // Errors here are only logged, and no failed item result is added to rm.
                        Log(Level.Error, ex.Message);
                    }
                    finally
                    {
                        // Removes the .zip working file if it is still there after a failure
                        // part-way through.
                        XFile.Delete(fn);
                    }
                }
                finally
                {
                    typeState.UnLock();
                }
            }
            finally
            {
                // Runs even if locking or processing failed, so status listeners always see the
                // monitor as stopped.
                MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id, new MonitorStatusModel(false, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));
                ManagerObject.Instance.Complete(this);
            }
        }

        protected override MonitorActionData CreateCompleteActionData(SResultModel result)
        {
            var mad = base.CreateCompleteActionData(result);
            if (outputPath != null)
            {
                // When outputPath is known, the action data's Parameters are replaced with a
                // single {SOURCE} entry that holds that directory.
                mad.Parameters = new Dictionary<string, string> { { "{SOURCE}", outputPath } };
            }

            return mad;
        }

        /// <summary>
        /// Prefixes each message with the item, so lines from different logs in one run can be told
        /// apart.
        /// </summary>
        private void Log(Level level, string message, EventLogBaseItemModel itemModel)
        {
            Log(level, $"{itemModel}: {message}");
        }
    }

    /// <summary>
    /// Seeds a new state (Type None) with type EventLogs and an empty item result for each
    /// configured log. A state that already has a type is left unchanged.
    /// </summary>
    public class EventLogBackupStateDat : BaseCollectionMonitorStateDat
    {
        protected override byte Version => 1;

        public EventLogBackupStateDat(HostModel hostModel, TemplateModel templateModel)
            : base(hostModel, templateModel)
        {
            if (SResultModel.Type == ResultTypes.None)
            {
                SResultModel.Type = ResultTypes.EventLogs;
                var acrm = SResultModel.ResultModel as BaseCollectionResultModel;
                var typeModel = (EventLogBackupModel) ((LogBackupModel) templateModel.TypeModel).TypeModel;
                foreach (var itemModel in typeModel.ItemModels)
                {
                    acrm.Set(new SResultModel(new EventLogMonitorItemResultModel(itemModel.Name)));
                }
            }
        }
    }
}
