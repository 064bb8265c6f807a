/*
 * Checks each disk's free and used space against per-item critical and warning limits. It tests
 * both absolute free-space limits and the change since the previous run. The base disk monitor
 * passes each disk's DiskInfoModel to ProcessItem or ProcessDynamicItem, which build an item
 * result and run the shared Process chain. That chain compares against the result stored in
 * typeState under the same key, tests the critical limit before the warning one, and then tests
 * the delta limits. ProcessResults fires the warning or critical action list, and
 * ExecuteAgentAsync re-runs the checks on an existing result under the state lock.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.Formatting;
using ServerManagerWindowsLibrary;
using static System.StringExtensions;


namespace ServerManagerService
{
    public class DiskSpaceMonitor : BaseDiskMonitor<DiskSpaceMonitorModel, DiskSpaceMonitorItemModel>
    {
        public DiskSpaceMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer) 
            : base(hostModel, template, startDateTime, observer)
        {
            // The typed state supplies previous item results to Process and the run lock to
            // ExecuteAgentAsync; the cast throws if State is of any other type.
            typeState = (DiskSpaceMonitorStateDat) State;
        }

        public override bool RequiresManagementScope => true;

        public override ResultTypes ResultType => ResultTypes.DiskSpaceMonitor;

        protected override BaseKeyResultModel CreateResultModel(string key, Exception ex)
        {
            // Builds a disk-space item result that has only the key and the given exception, with
            // no sizes filled in.
            return new DiskSpaceMonitorItemResultModel(key) {Exception = ex};
        }

        protected override BaseKeyResultModel ProcessItem(DiskSpaceMonitorItemModel itemModel, DiskInfoModel di)
        {
            Log(Level.Debug, ServerManagerLibrary.Resources.PROCESSING.AppendKvp(ServerManagerLibrary.Resources.PATH, di));
            return Process(itemModel, di);
        }

        protected override BaseKeyResultModel ProcessDynamicItem(DiskSpaceMonitorItemModel itemModel, DiskInfoModel di)
        {
            // Unlike ProcessItem, a failure here drops the disk. Any exception other than
            // UnauthorizedAccessException is logged only when debug logging is on, and null is
            // returned instead of a result.
            try
            {
                Log(Level.Debug, ServerManagerLibrary.Resources.PROCESSING.AppendKvp(ServerManagerLibrary.Resources.PATH, di));
                return Process(itemModel, di);
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial is rethrown so the caller sees it instead of the disk being
                // skipped without notice.
                throw;
            }
            catch (Exception ex)
            {
                if (Logger.Instance.LogDebug)
                {
                    Log(Level.Verbose, ex.Message.AppendKvp(ServerManagerLibrary.Resources.DISK, di));
                }
            }

            return null;
        }

        private DiskSpaceMonitorItemResultModel Process(DiskSpaceMonitorItemModel itemModel, DiskInfoModel di)
        {
            // A configured name equal to the PARENTHESIS_ALL resource covers every disk, so the
            // result is keyed by the disk's own name; any other configured name is used as the key
            // as it stands.
            var irm = new DiskSpaceMonitorItemResultModel(
                    itemModel.Name == ServerManagerLibrary.Resources.PARENTHESIS_ALL ? di.Name : itemModel.Name)
            {
                FriendlyName = di.Caption,
                Size = di.Capacity,
                UsedSpace = di.Used,
                FreeSpace = di.Free,
                PercentUsed = di.PercentUsed,
                PercentFree = di.PercentFree,
                FileSystemType = FileSystemItemTypes.Unknown
            };

            Process(itemModel, irm);

            return irm;
        }

        private void Process(DiskSpaceMonitorItemModel itemModel, DiskSpaceMonitorItemResultModel irm)
        {
            // This is null when no result is stored for this key; with no history,
            // LastKnownUsedSpace falls back to the disk's capacity.
            var prevIrm = typeState.Get<DiskSpaceMonitorItemResultModel>(irm.Key);
            irm.LastKnownUsedSpace = prevIrm?.UsedSpace ?? irm.Size;

            if (irm.UsedSpace > 0)
            {
                // The change is measured relative to current usage and truncated toward zero: last
                // 80 GB with 100 GB used gives 100*(1-0.8)=20, and last 100 GB with 50 GB used
                // gives -100. The step is skipped when nothing is used, which avoids dividing by
                // zero.
                irm.DeltaPercent = (int) ((decimal)100
                                          *(decimal.One - (decimal) irm.LastKnownUsedSpace /
                                           (decimal) irm.UsedSpace));
            }

            irm.DeltaSize = (long) (irm.UsedSpace - irm.LastKnownUsedSpace);

            // Critical is tested first; once it trips, the state is no longer below Warning, so
            // the warning size test is skipped.
            if (itemModel.CriticalSizeModel.MaxEnabled)
            {
                Process(itemModel.CriticalSizeModel, irm, ResultState.Critical);
            }

            if (irm.State < ResultState.Warning && itemModel.WarningSizeModel.MaxEnabled)
            {
                Process(itemModel.WarningSizeModel, irm, ResultState.Warning);
            }

            // Delta limits apply only when no critical limit has tripped and there is a nonzero
            // previous usage to compare with. A critical delta can still raise an item that is
            // already at Warning.
            if (irm.State < ResultState.Critical
                && irm.LastKnownUsedSpace > 0)
            {
                var sizeModel = itemModel.CriticalSizeModel;

                if (sizeModel.DeltaEnabled)
                {
                    ProcessDelta(sizeModel, irm, ResultState.Critical);
                }

                sizeModel = itemModel.WarningSizeModel;

                if (irm.State < ResultState.Warning
                    && sizeModel.DeltaEnabled)
                {
                    ProcessDelta(sizeModel, irm, ResultState.Warning);
                }
            }

            // No check set an exception, so the item is normal. This holds on re-evaluation only
            // because ExecuteAgentAsync clears Exception first.
            if (irm.Exception == null)
            {
                irm.State = ResultState.Normal;
            }

            irm.EndTime = DateTime.Now;
        }

        private void Process(DiskMonitorSizeModel sizeModel, DiskSpaceMonitorItemResultModel irm, ResultState state)
        {
            // Percent limits are tested against free space. With MaxOrEnabled, the limit becomes a
            // byte count derived from the disk size; otherwise MaxThreshold is compared with
            // PercentFree, so a limit of 10 trips when 8% is free.
            if (sizeModel.MaxUnits == SizeThresholdUnitTypes.Percent)
            {
                if (sizeModel.MaxOrEnabled)
                {
                    irm.Threshold = string.Format(
                        "{0} {1} {2} {3}", 
                        sizeModel.MaxThresholdPercent, sizeModel.MaxLogicalType, sizeModel.MaxOrThreshold,
                        sizeModel.MaxOrUnits);

                    var thresholdBytes = sizeModel.GetThesholdBytes(irm.Size);

                    if (thresholdBytes > irm.FreeSpace)
                    {
                        irm.Exception = new MonitorException(
                            ServerManagerLibrary.Resources.DISK_SPACE_MONITOR_TRIGGER,
                            new Dictionary<string, object>
                            {
                                {ServerManagerLibrary.Resources.FREE, irm.FreeSpace.ToFileSystemString()},
                                {ServerManagerLibrary.Resources.LEVEL, state},
                                {ServerManagerLibrary.Resources.THRESHOLD, $"< {irm.Threshold}"}
                            });

                        irm.State = state;
                    }

                    // This return stops the plain percent test below from also running for a
                    // combined limit.
                    return;
                }

                if (sizeModel.MaxThreshold > (ulong) irm.PercentFree)
                {
                    irm.Threshold = sizeModel.MaxThresholdPercent;

                    irm.Exception = new MonitorException(
                        ServerManagerLibrary.Resources.DISK_SPACE_MONITOR_TRIGGER,
                        new Dictionary<string, object>
                        {
                            {ServerManagerLibrary.Resources.FREE, irm.FreeSpace.ToFileSystemString()},
                            {ServerManagerLibrary.Resources.LEVEL, state},
                            {ServerManagerLibrary.Resources.THRESHOLD, $"< {irm.Threshold}"}
                        });

                    irm.State = state;
                }

                return;
            }

            // For absolute units, MaxThreshold is converted to bytes in its unit; a 10 GB limit
            // trips when only 4 GB is free.
            irm.Threshold = $"{sizeModel.MaxThreshold} {sizeModel.MaxUnits}";

            if (BinarySize.ConvertToBytes(sizeModel.MaxThreshold, sizeModel.MaxUnits.ToString()) > irm.FreeSpace)
            {
                irm.Exception = new MonitorException(
                    ServerManagerLibrary.Resources.DISK_SPACE_MONITOR_TRIGGER,
                    new Dictionary<string, object>
                    {
                        {ServerManagerLibrary.Resources.FREE, irm.FreeSpace.ToFileSystemString()},
                        {ServerManagerLibrary.Resources.LEVEL, state},
                        {ServerManagerLibrary.Resources.THRESHOLD, $"< {irm.Threshold}"}
                    });

                irm.State = state;
            }
        }

        /// <summary>
        /// Delta tests compare the magnitude of the change, so shrinking usage trips as well as
        /// growing usage, and the sign picks the increased or decreased message. Threshold text is
        /// set even when nothing trips.
        /// </summary>
        private void ProcessDelta(DiskMonitorSizeModel sizeCfg, DiskSpaceMonitorItemResultModel result, ResultState state)
        {
            var unit = sizeCfg.DeltaUnits.ToString();

            if (sizeCfg.DeltaUnits == SizeThresholdUnitTypes.Percent)
            {
                result.Threshold = sizeCfg.DeltaThresholdPercent;

                // For example, a DeltaPercent of -25 against a threshold of 20 trips with the
                // decreased message, while 15 does not.
                if (Math.Abs(result.DeltaPercent) >= (int)sizeCfg.DeltaThreshold)
                {
                    result.Exception = new MonitorException(
                        result.DeltaPercent >= 0
                            ? ServerManagerLibrary.Resources.MONITOR_DELTA_INCREASED
                            : ServerManagerLibrary.Resources.MONITOR_DELTA_DECREASED,
                        ServerManagerLibrary.Resources.TEMPLATE_DISK_MONITOR_SIZE_CHANGED_BY,
                        result.DeltaPercent + "%");
                    result.State = state;
                }

                return;
            }

            var threshold = BinarySize.ConvertToBytes(sizeCfg.DeltaThreshold, unit);
            result.Threshold = $"{sizeCfg.DeltaThreshold} {sizeCfg.DeltaUnits}";

            if (Math.Abs((decimal) result.DeltaSize) >= threshold)
            {
                result.Exception = new MonitorException(
                    result.DeltaSize >= 0
                        ? ServerManagerLibrary.Resources.MONITOR_DELTA_INCREASED
                        : ServerManagerLibrary.Resources.MONITOR_DELTA_DECREASED,
                    ServerManagerLibrary.Resources.TEMPLATE_DISK_MONITOR_SIZE_CHANGED_BY,
                    BinarySize.Format((ulong)Math.Abs(result.DeltaSize)));
                result.State = state;
            }
        }

        protected override async Task ProcessResults(SResultModel resultModel)
        {
            // Only Warning and Critical fire actions from this method.
            switch (resultModel.State)
            {
                case ResultState.Warning:
                    await FireActions(Template.OnTriggerActionIdsModel, CreateTriggerActionData(resultModel));
                    break;
                case ResultState.Critical:
                    await FireActions(Template.OnCriticalActionIdsModel, CreateCriticalActionData(resultModel));
                    break;
            }
        }

        protected override MonitorActionData CreateTriggerActionData(SResultModel srm)
        {
            // Disk-space results get the specialised action data with disk tags and tables; any
            // other result falls back to the base version.
            if (srm.ResultModel is DiskSpaceMonitorResultModel)
            {
                return new DiskSpaceMonitorActionData(ExecutableState.Triggered, Model, srm);
            }

            return base.CreateTriggerActionData(srm);
        }

        protected override MonitorActionData CreateCriticalActionData(SResultModel srm)
        {
            if (srm.ResultModel is DiskSpaceMonitorResultModel)
            {
                return new DiskSpaceMonitorActionData(ExecutableState.CriticalTriggered, Model, srm);
            }

            return base.CreateCriticalActionData(srm);
        }

        protected override MonitorActionData CreateRecoveredActionData(SResultModel srm)
        {
            if (srm.ResultModel is DiskSpaceMonitorResultModel result)
            {
                // The shared result's Message is overwritten with the RECOVERED text before the
                // action data is built from it.
                result.Message = ServerManagerLibrary.Resources.RECOVERED;

                return new DiskSpaceMonitorActionData(ExecutableState.Recovered, Model, srm);
            }

            return base.CreateRecoveredActionData(srm);
        }
        public override async Task ExecuteAgentAsync(SResultModel srm)
        {

            // Registration is undone in the outer finally, so Complete and the running-state
            // update happen even when the lock is refused.
            ManagerObject.Instance.AddMonitor(this);

            try
            {

                // The lock stops two runs from re-evaluating the same stored results at once. A
                // refusal throws before the inner try, so UnLock is never called for a lock that
                // was not taken.
                if (await typeState.LockAsync() != true)
                {
                    throw new Exception(ServerManagerLibrary.Resources.ALREADY_RUNNING);
                }

                try
                {

                    try
                    {
                        if (srm.ResultModel is DiskSpaceMonitorResultModel result)
                        {
                            foreach (var item in result.ResultItems)
                            {
                                if (item.ResultModel is DiskSpaceMonitorItemResultModel irm)
                                {
                                    // With AllInfoButExcluding, every disk is judged by the single
                                    // PARENTHESIS_ALL item; otherwise the item is looked up by the
                                    // result's key.
                                    var itemModel = typeModel.ScanMethodType
                                                    == DiskMonitorScanMethodTypes.AllInfoButExcluding
                                        ? typeModel.GetDisk(ServerManagerLibrary.Resources.PARENTHESIS_ALL)
                                        : typeModel.GetDisk(irm.Key);

                                    // The previous outcome is cleared, but the stored sizes are
                                    // reused, so limits are re-checked without reading the disks
                                    // again.
                                    irm.State = ResultState.Normal;
                                    irm.Exception = null;
                                    Process(itemModel, irm);
                                }


                            }

                            result.SetState();
                        }

                        await ProcessResultAsync(srm, true);
                    }
                    catch (Exception ex)
                    {
                        await ProcessExceptionAsync(srm, ex, true);
                    }
                }
                finally
                {
                    typeState.UnLock();
                }
            }
            finally
            {
                MonitorsObject.Instance.OnRunningStateUpdated(this.Host.Id, this.Template.Id, new MonitorStatusModel(false, this.State.SResultModel, this.State.LastTimeExecuted,this.State.NextTimeToExecute));
                ManagerObject.Instance.Complete(this);
            }

        }

    }

    public class DiskSpaceMonitorStateDat : BaseCollectionMonitorStateDat
    {
        public DiskSpaceMonitorStateDat(HostModel hostModel, TemplateModel templateModel)
            : base(hostModel, templateModel)
        {
            // Only a fresh state, whose type is still Undefined, is seeded with one empty item
            // result per configured item name; a state that already has a type is left as it is.
            if (SResultModel.Type == ResultTypes.Undefined)
            {
                SResultModel.Type = ResultTypes.DiskSpaceMonitor;
                var results = SResultModel.ResultModel as DiskSpaceMonitorResultModel;

                foreach (var itemModel in ((DiskSpaceMonitorModel) templateModel.TypeModel).ItemModels)
                {
                    results.Set(new SResultModel(new DiskSpaceMonitorItemResultModel(itemModel.Name)));
                }
            }
        }
    }
}
