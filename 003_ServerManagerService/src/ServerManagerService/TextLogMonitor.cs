/*
 * Runs a text-log monitor over a batch of entries pushed from a client and turns the filter
 * outcomes into result and action data. MonitorEntriesAsync registers the monitor and takes the
 * shared state lock. It feeds every entry through each filter group of the item model, then keeps
 * the status with the highest State value to set the item result's state and trigger fields. The
 * result-model overrides give the base monitor text-log result objects, and the action-data
 * overrides wrap text-log results in TextLogMonitorActionData. Once the lock is taken it is
 * released in a finally, and the monitor is reported completed even when processing throws.
 */
using ServerManagerLibrary;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformWindowsShared;


namespace ServerManagerService
{
    using TextLogEntryImpl = ILogMonitorFilterImpl<TextLogEntry>;

    public class TextLogMonitor : BaseTextLogMonitor<LogMonitorModel,
        TextLogMonitorModel, TextLogMonitorItemModel,
        TextLogMonitorItemResultModel, TextLogMonitorStateDat>
    {

        public TextLogMonitor(HostModel Host, TemplateModel templateModel, DateTime startDateTime,
            ISenderLogger logger) : base(Host, templateModel, startDateTime, logger)
        {
        }

        /// <summary>
        /// Result for a watcher that has shut down: the file's item is marked CONFIG_ERROR with the
        /// watcher-shutdown message.
        /// </summary>
        protected override SResultModel CreateResultModel(DWData<TextLogMonitorItemModel> dwData)
        {
            BaseResultModel rm = new TextLogMonitorItemResultModel(dwData.ItemModel.Name, dwData.FileName, 
                ResultState.CONFIG_ERROR, Resources.TEXT_LOG_MONITOR_WATCHER_SHUTDOWN);
            return new SResultModel(rm);
        }

        /// <summary>
        /// Result reported when real-time monitoring starts for a file; it carries OK state.
        /// </summary>
        protected override SResultModel CreateResultModel(TextLogMonitorItemModel itemModel, DWData<TextLogMonitorItemModel> dwData)
        {
            BaseResultModel rm = new TextLogMonitorItemResultModel(itemModel.Name, dwData.FileName,
                ResultState.OK, Resources.MONITOR_REAL_TIME_STARTED);
            return new SResultModel(rm);
        }

        protected override SResultModel CreateResultModel(TextLogMonitorItemResultModel resultItemModel)
        {
            return new SResultModel(resultItemModel);
        }

        /// <summary>
        /// With no exception the result carries only the item name; with one, the exception is also
        /// passed to the constructor.
        /// </summary>
        protected override TextLogMonitorItemResultModel CreateItemResultModel(TextLogMonitorItemModel itemModel, Exception ex = null)
        {
            if (ex == null)
            {
                return new TextLogMonitorItemResultModel(itemModel.Name);

            }
            return new TextLogMonitorItemResultModel(itemModel.Name, ex);
        }

        protected override TextLogMonitorItemResultModel CreateItemResultModel(string mask, string fileName)
        {
            return new TextLogMonitorItemResultModel(mask, fileName);
        }

        protected override TextLogMonitorItemResultModel CreateItemResultModel(string mask, ResultState state, string message)
        {
            return new TextLogMonitorItemResultModel(mask, state, message);
        }

        /// <summary>
        /// Every filter implementation sees the entry, in FilterImpls order, and no filter keeps
        /// the others from receiving it.
        /// </summary>
        protected override void HandleEntry(TextLogItemModelFilterImpls maskModelFilterImpls, TextLogEntry e)
        {
            foreach (TextLogEntryImpl filterImpl in maskModelFilterImpls.FilterImpls)
            {
                filterImpl.HandleEntry(e);
            }
        }



        /// <summary>
        /// Only a TextLogMonitorResultModel gets text-log action data; any other result type falls
        /// back to the base behaviour.
        /// </summary>
        protected override MonitorActionData CreateTriggerActionData(SResultModel srm)
        {
            if (srm.ResultModel is TextLogMonitorResultModel)
            {
                return new TextLogMonitorActionData(ExecutableState.Triggered, Model, srm);
            }
            return base.CreateTriggerActionData(srm);
        }
        protected override MonitorActionData CreateCriticalActionData(SResultModel srm)
        {
            if (srm.ResultModel is TextLogMonitorResultModel)
            {
                return new TextLogMonitorActionData(ExecutableState.CriticalTriggered, Model, srm);
            }
            return base.CreateCriticalActionData(srm);
        }

        /// <summary>
        /// The result's own message is overwritten with the recovered text before the action data
        /// is built, so the stored result reads as recovered too, not only the action's short
        /// message.
        /// </summary>
        protected override MonitorActionData CreateRecoveredActionData(SResultModel srm)
        {
            TextLogMonitorResultModel textLogMonitorResultModel = srm.ResultModel as TextLogMonitorResultModel;
            if (textLogMonitorResultModel != null)
            {
                textLogMonitorResultModel.Message = Resources.RECOVERED;


                return new TextLogMonitorActionData(ExecutableState.Recovered, Model, srm)
                {
                    ShortMessage = Resources.RECOVERED
                };
            }
            return base.CreateRecoveredActionData(srm);
        }

        /// <summary>
        /// Recovery depends only on the previous result. If it had INCLUDE_ENTRIES_MATCHED set, the
        /// item is not recovered; otherwise it is, whatever the current result holds.
        /// </summary>
        protected override bool IsRecovered(TextLogMonitorItemResultModel currentItemRM, TextLogMonitorItemResultModel previousItemRM)
        {
            if (previousItemRM.TriggerTypes.HasFlag(TextLogMonitorTriggerTypes.INCLUDE_ENTRIES_MATCHED)) {
                return false;

            }
            return true;
        }




        /// <summary>
        /// Precondition: clientSRM must carry a TextLogMonitorItemResultModel, or
        /// InvalidOperationException is thrown, and its Key must name an item of the type model, or
        /// KeyNotFoundException is thrown.
        /// </summary>
        public async Task<SResultModel> MonitorEntriesAsync(SResultModel clientSRM, TextLogEntry[] entries)
        {
            TextLogMonitorItemResultModel itemRM = clientSRM.ResultModel as TextLogMonitorItemResultModel ?? throw new InvalidOperationException();
            // The matching Complete call sits in the outer finally, so once registered the monitor
            // is completed whether the run succeeds or throws.
            ManagerObject.Instance.AddMonitor(this);
            try
            {
                // A failed acquire throws ALREADY_RUNNING before the inner try, so UnLock is never
                // called for a lock that was not taken.
                bool lockAcquired = await typeState.LockAsync();
                if (!lockAcquired)
                {
                    throw new Exception(Resources.ALREADY_RUNNING);
                }
                try
                {
                    this.itemRM = itemRM;

                    TextLogMonitorItemModel itemModel = typeModel.GetItemModel(itemRM.Key);
                    if (itemModel == null)
                    {
                        throw new System.Collections.Generic.KeyNotFoundException();
                    }
                    Log(itemModel, Level.Info, Resources.EVENT_LOG_MONITOR_RECEIVED_ENTRIES);

                    typeState.Get<TextLogMonitorItemResultModel>(itemRM.Key, itemRM.FileName);
                    try
                    {
                        string name = itemRM.FileName;
                        Log(Level.Info, string.Format(Resources.STATUS_PROCESSING_FILE, name));

                        // Each filter group of the item gets the whole batch. Cancellation is
                        // checked before each group and each entry, so a cancelled run stops
                        // mid-batch and still leaves through both finally blocks.
                        foreach (TextLogItemModelFilterImpls textLogEntryImpls in typeState.GetItemModelFilterImpls(itemModel))
                        {
                            ThrowIfCancellationRequested();

                            foreach (TextLogEntry e in entries)
                            {
                                ThrowIfCancellationRequested();

                                HandleEntry(textLogEntryImpls, e);
                            }
                            // Each filter reports a completion status, and a later status replaces
                            // the kept one only when its State is strictly higher, so on ties the
                            // first is kept. Example: states Warning, Alert, Alert keep the first
                            // Alert.
                            LogMonitorStatus status = null;
                            foreach (TextLogEntryImpl filterImpl in textLogEntryImpls.FilterImpls)
                            {
                                LogMonitorStatus s = await filterImpl.ExecuteAsync(ExecutableState.Completed, this);
                                if (s != null)
                                {
                                    if (status == null)
                                    {
                                        status = s;
                                    }
                                    else
                                    {
                                        if (s.State > status.State)
                                        {
                                            status = s;
                                        }
                                    }
                                }
                            }

                            // A group with no status leaves the item result untouched. A group
                            // with a status overwrites message, trigger type, state, trigger
                            // message, end time and metadata, so with several groups the last one
                            // that produced a status decides.
                            if (status != null)
                            {
                                itemRM.Message = itemRM.DownloadMessage;
                                itemRM.TriggerTypes = TextLogMonitorTriggerTypes.INCLUDE_ENTRIES_MATCHED;

                                // Normal and any unlisted level give OK, Warning gives WARNING and
                                // Alert gives ALERT.
                                switch (status.State)
                                {
                                    case TriggerLevelTypes.Normal:
                                        itemRM.State = ResultState.OK;
                                        break;
                                    case TriggerLevelTypes.Warning:
                                        itemRM.State = ResultState.WARNING;
                                        break;
                                    case TriggerLevelTypes.Alert:
                                        itemRM.State = ResultState.ALERT;
                                        break;
                                    default:
                                        itemRM.State = ResultState.OK;
                                        break;

                                }
                                itemRM.TriggerMessage = status.Message;
                                itemRM.EndTime = DateTime.Now;

                                itemRM.MetaData = status.MetaData;

                            }
                        }
                        // Trigger options run once per call, after every group has been processed,
                        // with the final item result.
                        ExecuteTriggerOptions(itemModel, itemRM);

                        if (!(typeState.SResultModel.ResultModel is BaseListCollectionResultModel))
                        {
                            SResultModel srm2 = new SResultModel(ResultType);
                        }

                        // The returned wrapper holds the same item result instance taken from
                        // clientSRM and updated above.
                        return new SResultModel(itemRM);
                    }
                    catch (Exception ex)
                    {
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
                // Sent in the outer finally, so observers learn the monitor stopped running even
                // when the lock was refused or processing threw.
                MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id, new MonitorStatusModel(false, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));

                ManagerObject.Instance.Complete(this);
            }

        }
    }
}
