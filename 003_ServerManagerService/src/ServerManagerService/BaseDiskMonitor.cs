using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// A check monitor over the logical disks of a host, read through WMI. Each check reads the
    /// disks and makes one item result per disk: for the disks the items name, or, with the
    /// all-but-excluding scan method, for every disk that no item names. The result's state is the
    /// worst of the items'.
    /// </summary>
    public abstract class BaseDiskMonitor<M, IM> : BaseFunctionMonitor
        where M : BaseDiskMonitorModel<IM>
        where IM : DiskMonitorBaseItemModel
    {
        /// <summary>The template's own settings.</summary>
        protected M typeModel;
        /// <summary>The monitor's state, as the collection state the items are kept in.</summary>
        protected BaseCollectionMonitorStateDat typeState;

        protected BaseDiskMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            typeModel = (M)template.TypeModel;
        }

        /// <summary>The item result of a disk whose check failed.</summary>
        protected abstract BaseKeyResultModel CreateResultModel(string key, Exception ex);

        /// <summary>Checks a disk that an item names.</summary>
        protected abstract BaseKeyResultModel ProcessItem(IM itemModel, DiskInfoModel di);

        /// <summary>Checks a disk found by the scan; null leaves the disk out.</summary>
        protected abstract BaseKeyResultModel ProcessDynamicItem(IM itemModel, DiskInfoModel di);

        public override Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = Template.TypeModel.CreateResult();
            var disks = new DiskInfoService(ManagementScope, false, Log).GetLogicalDisks();
            var results = new List<BaseKeyResultModel>();

            if (typeModel.ScanMethodType == DiskMonitorScanMethodTypes.AllInfoButExcluding)
            {
                // The (ALL) item holds the settings of the scanned disks; the other items name the
                // disks left out.
                var allItemModel = typeModel.GetDisk(Resources.PARENTHESIS_ALL) ?? typeModel.ItemModels.FirstOrDefault();
                foreach (var di in disks.Where(d => d.DriveType == DriveTypes.LocalDisk))
                {
                    ThrowIfCancellationRequested();
                    var excluded = typeModel.ItemModels.Any(i => i != allItemModel && string.Equals(i.Name, di.Name, StringComparison.OrdinalIgnoreCase));
                    if (excluded)
                        continue;
                    var irm = ProcessDynamicItem(allItemModel, di);
                    if (irm != null)
                        results.Add(irm);
                }
            }
            else
            {
                foreach (var itemModel in typeModel.ItemModels)
                {
                    ThrowIfCancellationRequested();
                    var name = typeModel.ScanMethodType == DiskMonitorScanMethodTypes.CurrentDisk
                        ? System.IO.Path.GetPathRoot(Environment.CurrentDirectory).TrimEnd('\\')
                        : itemModel.Name;
                    var di = disks.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
                    try
                    {
                        if (di == null)
                            throw new Exception(Resources.ERROR_FILE_OR_PATH_NOT_FOUND.AppendKvp(Resources.DISK, name));
                        results.Add(ProcessItem(itemModel, di));
                    }
                    catch (UnauthorizedAccessException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        var irm = CreateResultModel(name, ex);
                        irm.State = ResultState.Error;
                        results.Add(irm);
                    }
                }
            }

            foreach (var irm in results)
            {
                irm.EndTime = DateTime.Now;
                switch (srm.ResultModel)
                {
                    case BaseCollectionResultModel collection:
                        collection.Set(irm);
                        break;
                    case BaseListCollectionResultModel list:
                        list.Set(irm);
                        break;
                }
            }

            switch (srm.ResultModel)
            {
                case BaseCollectionResultModel collection:
                    collection.SetState();
                    break;
                case BaseListCollectionResultModel list:
                    list.SetState();
                    break;
            }
            srm.ResultModel.EndTime = DateTime.Now;
            return Task.FromResult(srm);
        }
    }
}
