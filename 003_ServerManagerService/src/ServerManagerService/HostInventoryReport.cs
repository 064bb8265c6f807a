/*
 * Builds a host inventory report. It collects the assigned hosts, pairs each with its stored
 * inventory and status, and drops results the type model hides. It then wraps the rest in action
 * data. ExecuteWithResult does all the work and keeps the action data in a field, and
 * CreateCompleteActionData simply hands that field back. The completion call therefore has to come
 * after execution, or it returns null.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerService
{
    public class HostInventoryReport : BaseReport
    {
        /// <summary>
        /// Shared between ExecuteWithResult, which creates it, and CreateCompleteActionData, which
        /// returns it.
        /// </summary>
        HostInventoryReportActionData ad;

        public HostInventoryReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger)
            : base(reportModel, startDateTime, logger)
        {
        }

        public HostInventoryReportModel TypeModel => (HostInventoryReportModel)Model.TypeModel;

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);

            var resultModels = new List<HostInventoryReportResultModel>();

            var hostModels = HostsObject.Instance.GetAssignedHostTree(Model);
            // When no hosts are assigned and the report id is at or above this threshold, every
            // known host item is used instead of an empty list.
            if (hostModels.Count == 0 && Model.Id >= 1048576u)
            {
                hostModels = HostsObject.Instance.dat.Items.ToList();
            }

            // Sorting by display text sets the row order of the final table, and filtering later
            // keeps that order.
            hostModels.Sort((a, b) => string.Compare(a.ToString(), b.ToString()));

            foreach (var hostModel in hostModels)
            {
                var hostInventory = HostsObject.Instance.GetInventory(hostModel);
                var monitorStatusModel = HostsObject.Instance.GetHostStatus(hostModel.Id);

                // Missing CPU and memory results are replaced with empty models before the result
                // model is built from the inventory.
                if (hostInventory.CpuMonitorRM == null)
                {
                    hostInventory.CpuMonitorRM = new CpuMonitorResultModel();
                }

                if (hostInventory.MemoryMonitorRM == null)
                {
                    hostInventory.MemoryMonitorRM = new MemoryMonitorResultModel();
                }

                resultModels.Add(new HostInventoryReportResultModel(TypeModel, hostModel, monitorStatusModel, hostInventory));
            }

            // Filtering happens before the action data exists, so IsEmpty reflects only the
            // results that survived.
            resultModels = FilterItems(resultModels);

            ad = new HostInventoryReportActionData(ExecutableState.Completed, Model);

            ad.BaseContent = CreateContentModel(resultModels);

            // An empty report is dropped only when DropEmptyReports is on. Otherwise an empty
            // report still completes, with its short message.
            if (Model.DropEmptyReports && ad.IsEmpty)
            {
                srm.Message = Resources.REPORT_DROPPED_EMPTY;
                srm.IsNoContent = true;
                Log(Level.Info, srm.Message);
                return srm;
            }

            srm.Message = ad.ShortMessage;
            Log(Level.Debug, srm.Message);
            // No awaited work happens here. This only satisfies the async signature.
            await Task.CompletedTask;
            return srm;
        }

        public override ActionData CreateCompleteActionData(SResultModel result)
            => ad;

        List<HostInventoryReportResultModel> FilterItems(List<HostInventoryReportResultModel> resultModels)
        {
            var filteredItems = new List<HostInventoryReportResultModel>();

            foreach (var resultModel in resultModels)
            {
                // Hosts whose status is NoAccess are skipped, whatever the hide settings are.
                if (resultModel.Status.State == ResultState.NoAccess)
                    continue;

                if (Filter(resultModel.ResultModel))
                    filteredItems.Add(resultModel);
            }

            return filteredItems;
        }

        bool Filter(BaseResultModel result)
        {
            // None, NoAccess, Info and Success count as informational and obey HideInfoResults.
            // Error obeys HideErrorResults. Any other state is always kept.
            switch (result.State)
            {
                case ResultState.None:
                case ResultState.NoAccess:
                case ResultState.Info:
                case ResultState.Success:
                    if (TypeModel.HideInfoResults) return false;
                    break;

                case ResultState.Error:
                    if (TypeModel.HideErrorResults) return false;
                    break;
            }

            return true;
        }

        public HostInventoryReportContentModel CreateContentModel(List<HostInventoryReportResultModel> resultModels)
            => new HostInventoryReportContentModel(resultModels);
    }
}
