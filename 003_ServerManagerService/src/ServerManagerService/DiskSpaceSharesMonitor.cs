using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// The disk space monitor over the shares of the host: each item names a share of the host
    /// (C$, Data); the share's disk, found through WMI, is checked with the item's limits and the
    /// result is keyed by the share. The (ALL) item checks every local disk, keyed by the disk.
    /// </summary>
    public class DiskSpaceSharesMonitor : DiskSpaceMonitor
    {
        public DiskSpaceSharesMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        public override Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = Template.TypeModel.CreateResult();
            var rm = (BaseListCollectionResultModel)srm.ResultModel;
            var disks = new DiskInfoService(ManagementScope, false, Log).GetLogicalDisks();
            var ms = ManagementScope;

            foreach (var itemModel in typeModel.ItemModels)
            {
                ThrowIfCancellationRequested();
                if (itemModel.Name == Resources.PARENTHESIS_ALL)
                {
                    foreach (var di in disks.Where(d => d.DriveType == DriveTypes.LocalDisk))
                    {
                        var irm = ProcessDynamicItem(itemModel, di);
                        if (irm != null)
                        {
                            rm.Set(irm);
                        }
                    }
                    continue;
                }

                try
                {
                    var share = new Share("\\\\" + Host.Name + "\\" + itemModel.Name);
                    var drive = share.GetLogicalDisk(Host, ref ms, true);
                    var di = disks.FirstOrDefault(d => string.Equals(d.Name, drive, StringComparison.OrdinalIgnoreCase));
                    if (di == null)
                    {
                        throw new Exception(Resources.ERROR_FILE_OR_PATH_NOT_FOUND.AppendKvp(Resources.SHARE, itemModel.Name));
                    }
                    rm.Set(ProcessItem(itemModel, di));
                }
                catch (UnauthorizedAccessException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    var irm = CreateResultModel(itemModel.Name, ex);
                    irm.State = ResultState.Error;
                    irm.EndTime = DateTime.Now;
                    rm.Set(irm);
                }
            }

            rm.SetState();
            rm.EndTime = DateTime.Now;
            return Task.FromResult(srm);
        }
    }
}
