/*
 * Raises WARNING or CRITICAL states for files found by the base directory monitor, based on file
 * size, size change and idle time. For each file, Process rebuilds the item result from the
 * previous run's baseline and gathers size. When idle rules are enabled, it also gathers the
 * modification time and a content hash. It then applies threshold, delta and idle rules, running
 * each critical rule before its warning rule so a warning cannot replace a critical state. After
 * that it moves the current values into the baseline for the next run, stores the byte thresholds,
 * raises any state below OK to OK, and appends the result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;
using Formatting = XPlatformShared.Formatting;

namespace ServerManagerWindowsLibrary
{
    public class FileMonitorService : BaseDirectoryMonitorService<FileMonitorModel, FileMonitorItemModel, FileMonitorResultModel, FileMonitorItemResultModel>
    {
        public FileMonitorService(object sender, HostModel h, FileMonitorModel m, SResultModel lastSrm, IFileSystemService fsService, ISenderLogger l, CancellationTokenSource cts)
                    : base(sender, h, m, lastSrm, fsService, l, cts)
        {
            // The base class reads this flag, and every instance of this monitor sets it to true.
            ThrowIfNoFilesFound = true;
        }

        /// <summary>
        /// Returns the baseline-carrying model from the previous run's result for this mask and
        /// path when that result has the right type. Otherwise it returns a new, empty model.
        /// </summary>
        protected override FileMonitorItemResultModel CreateItemResultModel(string mask, string directory)
        {
            FileMonitorItemResultModel subResultModel = null;

            var lastResultModel = LastResultModel;
            if (lastResultModel != null)
            {
                var lastSrm = lastResultModel.Get(mask, directory);
                if (lastSrm != null && lastSrm.ResultModel is FileMonitorItemResultModel lastSubReultModel)
                {
                    subResultModel = lastSubReultModel.GetBaseLineResultModel();
                }
            }

            if (subResultModel == null)
            {
                subResultModel = new FileMonitorItemResultModel(mask, directory);
            }

            return subResultModel;
        }

        /// <summary>
        /// Passes an empty depth and no item result to the base Process overload. Per-file models
        /// are created in the file-level Process.
        /// </summary>
        protected override Task<int> Execute(string directory)
        {
            return Process(directory, string.Empty, (FileMonitorItemResultModel)null);
        }

        protected async override Task Process(FileSystemItemModel fi, string directory, string depth, FileMonitorItemResultModel rm)
        {
            var fullName = directory + Host.Separator + fi.Name;
            rm = CreateItemResultModel(ItemModel.Name, fullName);

            var fsi = fsService.GetFile(fullName);

            await Process(fsi, fullName, rm);

            // BaselineAt moves forward only while IsFileInActive is false. While it is true, the
            // earlier baseline time is kept across runs.
            if (!rm.IsFileInActive)
            {
                rm.BaselineAt = rm.CurrentAt;
            }

            // The baseline is overwritten on every run, so size deltas on the next run are
            // measured against this run's values, not the first run's.
            rm.BaselineSize = rm.Size;
            rm.BaselineLastModified = rm.LastModified;
            rm.BaselineContentsHash = rm.ContentsHash;

            if (ItemModel.WarningSizeModel.MaxEnabled)
            {
                // Thresholds are stored in bytes with the result. ConvertToBytes takes the
                // configured number and the unit enum's name as a string.
                rm.FileSizeWarningThreshold = Formatting.BinarySize.ConvertToBytes(ItemModel.WarningSizeModel.MaxThreshold, ItemModel.WarningSizeModel.MaxUnits.ToString());
            }
            if (ItemModel.CriticalSizeModel.MaxEnabled)
            {
                rm.FileSizeCriticalThreshold = Formatting.BinarySize.ConvertToBytes(ItemModel.CriticalSizeModel.MaxThreshold, ItemModel.CriticalSizeModel.MaxUnits.ToString());
            }

            // This only lifts states that sit below OK, so a WARNING or CRITICAL set by the rules
            // is kept.
            if (rm.State < ResultState.OK)
            {
                rm.State = ResultState.OK;
            }

            ResultModel.Add(new SResultModel(rm));
        }

        /// <summary>
        /// True when either idle rule is enabled. Only then are the modification time and hash
        /// gathered.
        /// </summary>
        bool IsIdleMonitor {
            get { return ItemModel.WarningIdleRulesModel.Enabled || ItemModel.CriticalIdleRulesModel.Enabled; }
        }

        /// <summary>
        /// Fills the current values on rm, capturing baselines only when unset, and then runs the
        /// rule checks in priority order.
        /// </summary>
        async Task Process(FileSystemItemModel fi, string fullName, FileMonitorItemResultModel rm)
        {
            var now = DateTime.Now;
            if (!rm.BaselineAt.HasValue)
            {
                rm.BaselineAt = now;
            }
            rm.CurrentAt = now;

            rm.Size = fi.Size;

            if (IsIdleMonitor)
            {
                if (rm.BaselineSize == null)
                {
                    rm.BaselineSize = fi.Size;
                }
                rm.Size = fi.Size;

                if (rm.BaselineLastModified == null)
                {
                    rm.BaselineLastModified = fi.ModifiedTime;
                }
                rm.LastModified = fi.ModifiedTime;

                if (rm.BaselineContentsHash == null)
                {
                    rm.ContentsHash = rm.BaselineContentsHash = await fsService.ComputeFileHash(fullName);
                }
                else
                {
                    rm.ContentsHash = await fsService.ComputeFileHash(fullName);
                }
            }

            ProcessFileSize(ItemModel.CriticalSizeModel, rm, ResultState.CRITICAL);

            // The warning size check runs only when the critical check left the state below
            // WARNING.
            if (rm.State < ResultState.WARNING)
            {
                ProcessFileSize(ItemModel.WarningSizeModel, rm, ResultState.WARNING);
            }

            // Delta and idle rules are skipped once a critical state is set, and each warning rule
            // runs only if its critical rule did not fire.
            if (rm.State < ResultState.CRITICAL)
            {
                ProcessDelta(ItemModel.CriticalSizeModel, rm, ResultState.CRITICAL);

                if (rm.State < ResultState.CRITICAL)
                {
                    ProcessDelta(ItemModel.WarningSizeModel, rm, ResultState.WARNING);
                }
            }

            if (rm.State < ResultState.CRITICAL)
            {
                ProcessIdleFile(ItemModel.CriticalIdleRulesModel, rm, ResultState.CRITICAL);

                if (rm.State < ResultState.CRITICAL)
                {
                    ProcessIdleFile(ItemModel.WarningIdleRulesModel, rm, ResultState.WARNING);
                }
            }
        }

        /// <summary>
        /// No check is made on a run where CurrentAt equals BaselineAt, which happens when the
        /// baseline time was just set. Interval is compared with the idle span's raw ticks (1 tick
        /// = 100 ns), so 10 minutes is 6,000,000,000.
        /// </summary>
        private void ProcessIdleFile(IdleRulesModel rulesModel, FileMonitorItemResultModel rm, ResultState state)
        {
            if (rulesModel.Enabled)
            {
                if (rm.CurrentAt == rm.BaselineAt)
                {
                    return;
                }

                if (rm.IsFileInActive)
                {
                    var ts = rm.GetIdleTimeSpan();
                    if (ts != null)
                    {
                        if (ts.Value.Ticks > rulesModel.Interval)
                        {
                            rm.Threshold = rulesModel.Threshold;
                            rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED,
                                new Dictionary<string, object>()
                                {
                                { Resources.IDLE_TIME_SPAN, ts.Value.ToDetailString() },
                                { Resources.LEVEL, state },
                                { Resources.THRESHOLD, rm.Threshold }
                                });

                            rm.State = state;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts MaxThreshold in MaxUnits to bytes and compares Size with it using the
        /// configured operand. For example, with GreaterThan, a 2,000,000-byte file against a
        /// 1,048,576-byte threshold triggers. An operand value not listed leaves triggered false.
        /// </summary>
        private void ProcessFileSize(DiskMonitorSizeModel sizeModel, FileMonitorItemResultModel result, ResultState state)
        {
            if (sizeModel.MaxEnabled)
            {
                var threshold = Formatting.BinarySize.ConvertToBytes(sizeModel.MaxThreshold, sizeModel.MaxUnits.ToString());
                var triggered = false;
                switch (sizeModel.MaxOperandType)
                {
                    case OperandTypes.GreaterThan:
                        if (result.Size > threshold)
                        {
                            triggered = true;
                        }
                        break;
                    case OperandTypes.GreaterThanEqualTo:
                        if (result.Size >= threshold)
                        {
                            triggered = true;
                        }
                        break;
                    case OperandTypes.LessThan:
                        if (result.Size < threshold)
                        {
                            triggered = true;
                        }
                        break;
                    case OperandTypes.LessThanEqualTo:
                        if (result.Size <= threshold)
                        {
                            triggered = true;
                        }
                        break;
                    case OperandTypes.EqualTo:
                        if (result.Size == threshold)
                        {
                            triggered = true;
                        }
                        break;
                    case OperandTypes.NotEqualTo:
                        if (result.Size != threshold)
                        {
                            triggered = true;
                        }
                        break;
                }

                if (triggered)
                {
                    // The stored threshold text uses MaxTheshold with the SIZE label, while the
                    // comparison above uses the converted MaxThreshold.
                    result.Threshold = Resources.SIZE + " " + sizeModel.MaxTheshold;

                    result.Exception = new MonitorException(Resources.MONITOR_TRIGGERED,
                        new Dictionary<string, object>()
                        {
                        { Resources.SIZE, result.SizeString },
                        { Resources.LEVEL, state },
                        { Resources.THRESHOLD, result.Threshold }
                        });
                    result.State = state;
                }
            }
        }

        private void ProcessDelta(DiskMonitorSizeModel sizeModel, FileMonitorItemResultModel result, ResultState state)
        {
            // This runs only if deltas are enabled and the state is still below this rule's level.
            // A null or zero BaselineSize fails the > 0 test and skips the check.
            if (sizeModel.DeltaEnabled && result.State < state)
            {
                if (result.BaselineSize > 0)
                {
                    int delta;
                    bool isBigger;
                    if (sizeModel.DeltaUnits == SizeThresholdUnitTypes.Percent)
                    {
                        // A shrink is measured against the baseline: 200 to 150 gives 100*(1-0.75)
                        // = 25. Growth is measured against the new size: 100 to 200 gives
                        // 100*(1-0.5) = 50, not 100. The int cast truncates fractions.
                        if (result.BaselineSize > result.Size)
                        {
                            isBigger = false;
                            delta = (int)(new Decimal(100) * (Decimal.One - ((Decimal)result.Size / (Decimal)result.BaselineSize)));
                        }
                        else if (result.BaselineSize < result.Size)
                        {
                            isBigger = true;
                            delta = (int)(new Decimal(100) * (Decimal.One - ((Decimal)result.BaselineSize / (Decimal)result.Size)));
                        }
                        else
                        {
                            return;
                        }

                        if (Math.Abs(delta) >= (int)sizeModel.DeltaThreshold)
                        {
                            result.Threshold = sizeModel.DeltaThresholdPercent;

                            result.Exception = new MonitorException(Resources.MONITOR_TRIGGERED,
                                    new Dictionary<string, object>()
                                    {
                                    { Resources.SIZE, result.SizeString },
                                    { isBigger ? Resources.MONITOR_DELTA_INCREASED : Resources.MONITOR_DELTA_DECREASED, $"{delta}%" },
                                    { Resources.LEVEL, state },
                                    { Resources.THRESHOLD, result.Threshold }
                                    });
                            result.State = state;

                            return;
                        }
                    }
                    else // do not support percentages here
                    {
                        // Absolute mode uses the signed byte difference. For example, a baseline
                        // of 1000 and a size of 400 give -600, whose magnitude is compared with
                        // DeltaThreshold converted to bytes.
                        long dd = (long)(result.Size - result.BaselineSize);
                        ulong threshold1 = Formatting.BinarySize.ConvertToBytes((ulong)sizeModel.DeltaThreshold, sizeModel.DeltaUnits.ToString());
                        if (Math.Abs(dd) >= (long)threshold1)
                        {
                            result.Threshold = $"{sizeModel.DeltaThreshold} {sizeModel.DeltaUnits}";

                            result.Exception = new MonitorException(Resources.MONITOR_TRIGGERED,
                                    new Dictionary<string, object>()
                                    {
                                        { Resources.SIZE, result.SizeString },
                                        { Resources.TEMPLATE_DIRECTORY_SIZE_THESHOLD_CHANGE, DeltaDirectorySizeString(dd) },
                                    { Resources.LEVEL, state },
                                    { Resources.THRESHOLD, result.Threshold }
                                    });
                            result.State = state;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Prefixes "-" for a shrink and formats the absolute byte count. For example, -600 becomes
        /// "-" followed by the formatted 600 bytes.
        /// </summary>
        private string DeltaDirectorySizeString(long deltaSize)
        {
            string ret = null;
            if (deltaSize < 0)
            {
                ret = "-";
            }

            ret += Formatting.BinarySize.Format((ulong)Math.Abs(deltaSize));
            return ret;
        }

        protected override void FinalizeProcess(string directory, string depth, FileMonitorItemResultModel resultModel)
        {
            // none
        }
    }
}
