/*
 * Writes batches of text-log entries for a consolidation template into a log repository.
 * SaveEntriesAsync takes a client's result model and a batch of entries, holds the type state
 * lock, and picks one filter set for the batch's file. It passes each entry through HandleEntry
 * and then calls Commit. The most severe filter status found after the commit decides the item's
 * state.
 */
using Newtonsoft.Json;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerService
{
    public class TextLogConsolidationMonitor : BaseTextLogMonitor<LogConsolidationModel, TextLogConsolidationModel, TextLogConsolidationItemModel, TextLogConsolidationItemResultModel, TextLogConsolidationStateDat>
    {
        /// <summary>
        /// Opened on the first entry that reaches the repository, then closed and set to null in
        /// Commit, so each committed batch writes its own session.
        /// </summary>
        private IRepositoryTextLog logRep;
        public TextLogConsolidationMonitor(HostModel Host, TemplateModel templateModel, DateTime startDateTime, ISenderLogger logger) : base(Host, templateModel, startDateTime, logger) { }
        protected override SResultModel CreateResultModel(DWData<TextLogConsolidationItemModel> dwData)
        {
            // Result item recorded when the file system watcher shuts down.
            return new SResultModel(new TextLogConsolidationItemResultModel(dwData.ItemModel.Name, dwData.FileName, ResultState.OK, "File system watcher shutdown."));
        }
        protected override SResultModel CreateResultModel(TextLogConsolidationItemModel itemModel, DWData<TextLogConsolidationItemModel> dwData)
        {
            return new SResultModel(new TextLogConsolidationItemResultModel(itemModel.Name, dwData.FileName, ResultState.OK, "Real-Time monitoring started..."));
        }
        protected override SResultModel CreateResultModel(TextLogConsolidationItemResultModel resultItemModel)
        {
            return new SResultModel(resultItemModel);
        }
        protected override TextLogConsolidationItemResultModel CreateItemResultModel(TextLogConsolidationItemModel itemModel, Exception ex = null)
        {
            if (ex == null) return new TextLogConsolidationItemResultModel(itemModel.Name);
            return new TextLogConsolidationItemResultModel(itemModel.Name, ex);
        }
        protected override TextLogConsolidationItemResultModel CreateItemResultModel(string mask, string fileName)
        {
            return new TextLogConsolidationItemResultModel(mask, fileName);
        }
        protected override TextLogConsolidationItemResultModel CreateItemResultModel(string mask, ResultState state, string message)
        {
            return new TextLogConsolidationItemResultModel(mask, state, message);
        }
        /// <summary>
        /// An entry is dropped and counted as filtered when the item names a filter id above zero,
        /// that filter exists, and the entry does not match it. If the filter is missing, the entry
        /// passes through. Entries that pass go to every filter implementation and are then written
        /// to the repository session.
        /// </summary>
        protected override void HandleEntry(TextLogItemModelFilterImpls maskModelFilterImpls, TextLogEntry e)
        {
            TextLogConsolidationItemModel itemModel = maskModelFilterImpls.ItemModel as TextLogConsolidationItemModel;
            if (itemModel != null)
            {
                uint? filterId = itemModel.FilterId;
                if (filterId.GetValueOrDefault() > 0U && filterId != null)
                {
                    FilterModel filterModel = FiltersObject.Instance.dat.GetItem(itemModel.FilterId);
                    if (filterModel != null && !new FilterExecuter<TextLogEntry>(filterModel).IsMatch(e))
                    {
                        itemRM.NumberOfEntriesFiltered += 1;
                        return;
                    }
                }
            }

            foreach (ILogMonitorFilterImpl<TextLogEntry> f in maskModelFilterImpls.FilterImpls)
            {
                f.HandleEntry(e);
            }

            // The repository is named by the item's logical file name when one is set, and
            // otherwise by the result item's file name. Columns are set before StartSession.
            if (logRep == null)
            {
                if (!string.IsNullOrEmpty(maskModelFilterImpls.ItemModel.LogicalFileName))
                {
                    logRep = TextLogRepositoryFactory.Create(Host.Name, maskModelFilterImpls.ItemModel.LogicalFileName, this, cts.Token);
                }
                else logRep = TextLogRepositoryFactory.Create(Host.Name, itemRM.FileName, this, cts.Token);
                logRep.ColumnModels = maskModelFilterImpls.ItemModel.ColumnsModel.Columns;
                logRep.StartSession();
            }
            logRep.WriteToSession(e);
            // Commit checks this count to decide whether a session exists to close.
            itemRM.NumberOfEntriesWritten += 1;
        }
        protected override void Commit(string fileName)
        {
            // With nothing written, logRep may never have been opened, so the whole commit is
            // skipped.
            if (itemRM.NumberOfEntriesWritten > 0)
            {
                // Host and log name are read before Dispose, because the notification below still
                // needs them.
                string host = logRep.Host;
                string mask = logRep.LogName;

                Log(Level.Info, string.Format("Committing {0} entries...", itemRM.NumberOfEntriesWritten), fileName);
                try
                {
                    logRep.CommitSession();
                    logRep.Close();
                }
                finally
                {
                    // Runs even if the commit or close throws, so the next HandleEntry opens a
                    // fresh session instead of reusing a broken one.
                    logRep.Dispose();
                    logRep = null;
                }

                LogRepositoryObject.Instance.ItemCreated(new LogRepositoryLogModel(DataProvidersObject.Instance.dat.PrimaryModel.Id, LogTypes.Windows, host, mask));
            }
        }
        /// <summary>
        /// Throws InvalidOperationException unless the client sent a consolidation item result,
        /// KeyNotFoundException if the template no longer has that item, and an ALREADY_RUNNING
        /// error if the type state lock is not obtained. Otherwise it returns the updated item
        /// result.
        /// </summary>
        public async Task<SResultModel> SaveEntriesAsync(SResultModel clientSRM, TextLogEntry[] entries)
        {
            if (!((clientSRM.ResultModel is TextLogConsolidationItemResultModel))) throw new InvalidOperationException();
            // Registered before the outer try, so the outer finally always reports the running
            // state and calls Complete for it.
            ManagerObject.Instance.AddMonitor(this);

            try
            {
                // A failed lock throws before the inner try is reached, so UnLock is not called
                // for a lock that was never taken.
                if (!(await typeState.LockAsync())) throw new Exception(ServerManagerLibrary.Resources.ALREADY_RUNNING);

                try
                {
                    // The client's item result becomes this monitor's current item, and
                    // HandleEntry and Commit update its counts.
                    itemRM = (TextLogConsolidationItemResultModel)clientSRM.ResultModel;
                    TextLogConsolidationItemModel itemModel = typeModel.GetItemModel(itemRM.Key);
                    if (itemModel == null) throw new KeyNotFoundException();

                    Log(itemModel, Level.Info, ServerManagerLibrary.Resources.EVENT_LOG_MONITOR_RECEIVED_ENTRIES);

                    typeState.Get<TextLogConsolidationItemResultModel>(itemRM.Key, itemRM.FileName);

                    try
                    {
                        string fileName = itemRM.FileName;
                        Log(Level.Info, String.Format(ServerManagerLibrary.Resources.STATUS_PROCESSING_FILE, fileName));
                        // The batch is of one file, so it is handled by one set: that file's, else the
                        // item's first.
                        foreach (TextLogItemModelFilterImpls maskModelFilterImpl in typeState.GetItemModelFilterImpls(itemModel).OrderBy(i => !i.ContainsFile(fileName)).Take(1))
                        {
                            ThrowIfCancellationRequested();

                            foreach (TextLogEntry e in entries)
                            {
                                ThrowIfCancellationRequested();

                                HandleEntry(maskModelFilterImpl, e);
                            }
                            // Commits before the filters run, so the entries are already stored
                            // when the statuses are read.
                            Commit(fileName);

                            ServerManagerLibrary.LogMonitorStatus ret = null;
                            foreach (ILogMonitorFilterImpl<TextLogEntry> f in maskModelFilterImpl.FilterImpls)
                            {
                                ServerManagerLibrary.LogMonitorStatus lms = await f.ExecuteAsync(ExecutableState.Completed, this);
                                if (lms != null)
                                {
                                    // Keeps the status with the greatest State value; on a tie the
                                    // first one found stays.
                                    if (ret == null || lms.State > ret.State)
                                    {
                                        ret = lms;
                                    }
                                }
                            }
                            if (ret != null)
                            {
                                itemRM.Message = itemRM.DownloadMessage;
                                itemRM.TriggerTypes = ServerManagerLibrary.TextLogMonitorTriggerTypes.Filter;

                                // Warning, Error and Critical map to the result state of the same
                                // name; any other level falls back to Warning.
                                switch (ret.State)
                                {
                                    case ServerManagerLibrary.TriggerLevelTypes.Warning:
                                        itemRM.State = ResultState.Warning;
                                        break;
                                    case ServerManagerLibrary.TriggerLevelTypes.Error:
                                        itemRM.State = ResultState.Error;
                                        break;
                                    case ServerManagerLibrary.TriggerLevelTypes.Critical:
                                        itemRM.State = ResultState.Critical;
                                        break;
                                    default:
                                        itemRM.State = ResultState.Warning;
                                        break;
                                }

                                itemRM.TriggerMessage = ret.Message;

                                itemRM.EndTime = DateTime.Now;
                                itemRM.MetaData = ret.MetaData;
                            }
                        }

                        // Runs whether or not a filter returned a status.
                        ExecuteTriggerOptions(itemModel, itemRM);

                        if (!(typeState.SResultModel.ResultModel is ServerManagerLibrary.BaseListCollectionResultModel))
                        {

                            SResultModel srm = new SResultModel(ResultType);
                            BaseListCollectionResultModel dirItem = (BaseListCollectionResultModel)srm.ResultModel;
                        }

                        return new SResultModel(itemRM);
                    }
                    catch (Exception ex)
                    {
                        // Logs the failure and rethrows it to the caller; the finally blocks still
                        // unlock and complete.
                        Log(ex);
                        throw;
                    }
                }
                finally
                {
                    typeState.UnLock();
                }
            }
            finally
            {
                MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, this.Template.Id, new MonitorStatusModel(false, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));

                ManagerObject.Instance.Complete(this);
            }
        }
    }
}
