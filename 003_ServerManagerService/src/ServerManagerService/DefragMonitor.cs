/*
 * Checks each disk that the base class hands over. Configured and dynamic items are treated alike:
 * ProcessItem and ProcessDynamicItem both log and call Process. Process finds the volume with the
 * disk's drive letter through WMI on the base's ManagementScope, runs DefragAnalysis on it, and
 * maps the outcome to a result. CreateResultModel builds the result for a disk that raised an
 * exception, carrying that exception.
 */
using System;
using System.Collections.Generic;
using System.Management;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;
using XPlatformWindowsShared.Wmi;

namespace ServerManagerService
{
    /// <summary>
    /// Analyses the fragmentation of each disk through WMI (Win32_Volume.DefragAnalysis): a disk
    /// that Windows recommends to defragment is a warning, any other is OK.
    /// </summary>
    public class DefragMonitor : BaseDiskMonitor<DefragMonitorModel, DiskMonitorBaseItemModel>
    {
        public DefragMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        /// <summary>
        /// The WMI query and method call in Process use ManagementScope.
        /// </summary>
        public override bool RequiresManagementScope => true;

        public override ResultTypes ResultType => ResultTypes.DefragAnalysis;

        protected override BaseKeyResultModel CreateResultModel(string key, Exception ex)
        {
            return new DefragMonitorItemResultModel(key) { Exception = ex };
        }

        protected override BaseKeyResultModel ProcessItem(DiskMonitorBaseItemModel itemModel, DiskInfoModel di)
        {
            Log(Level.Debug, Resources.PROCESSING.AppendKvp(Resources.DISK, di));
            return Process(di);
        }

        protected override BaseKeyResultModel ProcessDynamicItem(DiskMonitorBaseItemModel itemModel, DiskInfoModel di)
        {
            Log(Level.Debug, Resources.PROCESSING.AppendKvp(Resources.DISK, di));
            return Process(di);
        }

        private DefragMonitorItemResultModel Process(DiskInfoModel di)
        {
            var irm = new DefragMonitorItemResultModel(di.Name) { Caption = di.Caption };
            // The drive letter, such as "C:", goes into a WQL string literal, with any single
            // quote preceded by a backslash.
            var wql = "Select * from Win32_Volume where DriveLetter='" + di.Name.Replace("'", "\\'") + "'";
            using (var enumerator = WmiUtil.GetEnumerator(ManagementScope, wql))
            {
                // No Win32_Volume with that drive letter, such as a disk without a letter, is
                // reported as not found.
                if (!enumerator.MoveNext())
                {
                    throw new Exception(Resources.ERROR_FILE_OR_PATH_NOT_FOUND.AppendKvp(Resources.DISK, di.Name));
                }
                using (var volume = (ManagementObject)enumerator.Current)
                using (var outParams = volume.InvokeMethod("DefragAnalysis", null, null))
                {
                    // A nonzero method return code becomes an error carrying the raw code.
                    var returnValue = Convert.ToUInt32(outParams["ReturnValue"]);
                    if (returnValue != 0)
                    {
                        throw new Exception(Resources.ERROR.AppendKvp(Resources.DISK, di.Name).AppendKvp(Resources.VALUE, returnValue));
                    }
                    // Unboxed directly, so this cast fails if WMI returns no value for
                    // DefragRecommended.
                    irm.DefragRecommended = (bool)outParams["DefragRecommended"];
                    // Without the analysis object both percentages keep their defaults.
                    if (outParams["DefragAnalysis"] is ManagementBaseObject analysis)
                    {
                        irm.FilePercentFragmentation = Convert.ToUInt32(analysis["FilePercentFragmentation"]);
                        irm.TotalPercentFragmentation = Convert.ToUInt32(analysis["TotalPercentFragmentation"]);
                    }
                }
            }

            // Only the total percentage is shown; for example, 12 gives "12%".
            irm.Message = $"{irm.TotalPercentFragmentation}%";
            // The state depends only on Windows' recommendation, not on either percentage.
            if (irm.DefragRecommended)
            {
                irm.TriggerMessage = Resources.DEFRAG_RECOMMENDED;
                irm.Exception = new MonitorException(Resources.DEFRAG_RECOMMENDED, new Dictionary<string, object>
                {
                    { Resources.DISK, di.Name },
                    { Resources.VALUE, irm.Message },
                });
                irm.State = ResultState.Warning;
            }
            else
            {
                irm.State = ResultState.OK;
            }
            irm.EndTime = DateTime.Now;
            return irm;
        }
    }
}
