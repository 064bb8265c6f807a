/*
 * Reports each disk's SMART health by querying SmartUtil.Status over the monitor's management
 * scope and mapping the status text to a result state. Listed disks and dynamically found disks go
 * through the same path. Unlike the disk-space monitor, no exception is caught here.
 */
using ServerManagerLibrary;
using System;
using XPlatformShared;
using XPlatformShared.Data;
using System.Management;
using static ServerManagerLibrary.Resources;
using static System.StringExtensions;


namespace ServerManagerService
{
    public class SmartMonitor : BaseDiskMonitor<SmartMonitorModel, DiskMonitorBaseItemModel>
    {
        public SmartMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer) : base(hostModel, template, startDateTime,
            observer)
        {
        }

        public override bool RequiresManagementScope => true;

        public override ResultTypes ResultType => ResultTypes.SmartMonitor;


        protected override BaseKeyResultModel CreateResultModel(string key, Exception ex)
        {
            return new BaseKeyResultModel(key) {Exception = ex};
        }

        protected override BaseKeyResultModel ProcessItem(DiskMonitorBaseItemModel itemModel, DiskInfoModel di)
        {
            // The debug line is built only when debug logging is enabled.
            if (Logger.Instance.LogDebug)
            {
                Log(Level.Debug, SCANNING.AppendKvp(PATH, di));
            }

            return Process(di);
        }

        protected override BaseKeyResultModel ProcessDynamicItem(DiskMonitorBaseItemModel itemModel, DiskInfoModel di)
        {
            if (Logger.Instance.LogDebug)
            {
                Log(Level.Debug, SCANNING.AppendKvp(PATH, di));
            }

            return Process(di);
        }


        private BaseKeyResultModel Process(DiskInfoModel di)
        {
            var irm = new BaseKeyResultModel(di.Name);

            // The status is compared without regard to case. OK gives Normal, NA gives Warning
            // with an NA exception, and any other status gives Critical with the status text as
            // the exception message.
            var status = SmartUtil.Status(ManagementScope, di.Name);

            if (string.Compare(status, SmartUtil.OK, true) == 0)
            {
                irm.Message = OK;
                irm.State = ResultState.Normal;
            }
            else if (string.Compare(status, SmartUtil.NA, true) == 0)
            {
                irm.Exception = new Exception(NA);
                irm.State = ResultState.Warning;
            }
            else
            {
                irm.Exception = new Exception(status);
                irm.State = ResultState.Critical;
            }

            return irm;
        }
    }
}
