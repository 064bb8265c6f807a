using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Report CRUD, the reports' run state and history (through BaseExecutableObject), their links to
    /// host groups, and the action data a report's content is mailed with.
    /// </summary>
    public class ReportsObject : BaseExecutableObject<ReportModel, ReportsDat, ReportStateDat>, IReferencesObject<ReportModel>
    {
        private const string OBJECT_NAME = "Reports Object";
        private const string OBJECT_DESC = "Implements report CRUD and report state.";

        public static ReportsObject Instance;

        public ReportsObject() : base("8D2F3A41E0C64E7A9F5B12C7D8E9A302", OBJECT_NAME, OBJECT_DESC, new ReportsDat())
        {
            Instance = this;
        }

        /// <summary>Each report keeps its state in its own file, e.g. report 7 in "State\Reports\Report-7.state".</summary>
        public static string GetStateFileName(ReportModel model)
        {
            return String.Format("State\\Reports\\Report-{0}.state", model.Id);
        }

        protected override ReportStateDat CreateStateDat(ReportModel model)
        {
            return new ReportStateDat(model);
        }

        /// <summary>Runs the report now, for the caller (a client's Execute); keyIds holds the report's id.</summary>
        [ObjectInterface]
        public void Execute(object sender, uint[] keyIds)
        {
            Task.Run(StartReport(sender, keyIds).ExecuteAsync);
        }

        /// <summary>
        /// Runs the report now and returns what it produced, for the console's report document: its content model (a
        /// table report's tables, a summary), or else the tables its exports write (a log report's entries); a run
        /// that ends in error throws its message.
        /// </summary>
        [ObjectInterface]
        public async Task<BaseModel> ExecuteAndWait(object sender, uint[] keyIds)
        {
            var report = StartReport(sender, keyIds);
            await report.ExecuteAsync();
            var srm = report.State.SResultModel;
            if (srm.State == ResultState.Error)
                throw new Exception(srm.DisplayMessage);
            var ad = (ReportActionData)report.CreateCompleteActionData(srm);
            return ad.BaseContent ?? new TableReportContentModel(ad.GetDataTables(false));
        }

        private BaseReport StartReport(object sender, uint[] keyIds)
        {
            var model = Get(keyIds[0]);
            if (ManagerObject.Instance.IsRunning(model))
                throw new Exception(Resources.ALREADY_RUNNING);
            var report = ServiceReportFactory.Create(model, DateTime.Now, this);
            report.Sender = sender as Sender;
            ManagerObject.Instance.AddMonitor(report);
            return report;
        }

        /// <summary>Removes the report with its host and host-group links and its state.</summary>
        [ObjectInterface]
        public override void Delete(object sender, uint id)
        {
            var model = dat.GetItem(id);
            if (model == null)
                return;
            HostsObject.Instance.hostReportLinks.RemoveRight(model, true);
            GroupsObject.Instance.hostGroupReportLinks.RemoveRight(model, true);
            GetState(model).Delete();
            base.Delete(sender, id);
        }

        public void RemoveReferences(uint id)
        {
            // Reports are referenced only through links, which Delete removes.
        }

        /// <summary>The reports that reference the model, or null when none does.</summary>
        public List<BasePkNameModel> GetReferencingModels(BasePkNameModel model)
        {
            List<BasePkNameModel> referencingModels = null;
            foreach (var reportModel in dat.Items)
            {
                if (reportModel.References(model))
                {
                    if (referencingModels == null)
                        referencingModels = new List<BasePkNameModel>();
                    referencingModels.Add(reportModel);
                }
            }
            return referencingModels;
        }

        /// <summary>Takes the model out of every report that references it, and saves those reports.</summary>
        public void RemoveReferencingModels(BasePkNameModel model)
        {
            foreach (var reportModel in dat.Items)
            {
                if (reportModel.References(model))
                {
                    var copy = new ReportModel(reportModel);
                    copy.RemoveReferences(model);
                    Update(this, copy);
                }
            }
        }

        /// <summary>Links the report to host groups; with link false its links to other host groups go.</summary>
        [ObjectInterface]
        public void AssignHostGroupsToReport(object sender, uint reportId, uint[] hostGroupIds, bool link)
        {
            var reportModel = Get(reportId);
            var links = GroupsObject.Instance.hostGroupReportLinks;
            if (!link)
            {
                foreach (var groupModel in links.GetAssignedLefts(reportModel, GroupsObject.Instance.dat).ToList())
                {
                    if (!hostGroupIds.Contains(groupModel.Id) && links.RemoveItem(groupModel, reportModel, true))
                        Log(sender, Level.Success, Resources.GROUP_UNASSIGN_HOST_GROUP_REPORT, new Dictionary<string, object> { { Resources.HOST_GROUP, groupModel }, { Resources.REPORT, reportModel } });
                }
            }
            foreach (var groupId in hostGroupIds)
            {
                var groupModel = GroupsObject.Instance.Get(groupId);
                if (links.AddItem(groupModel, reportModel, true))
                    Log(sender, Level.Success, Resources.GROUP_ASSIGN_HOST_GROUP_REPORT, new Dictionary<string, object> { { Resources.HOST_GROUP, groupModel }, { Resources.REPORT, reportModel } });
            }
        }

        /// <summary>Removes the host group's links to reports.</summary>
        public void UnassignAllReportsFromHostGroup(object sender, GroupModel groupModel)
        {
            GroupsObject.Instance.hostGroupReportLinks.RemoveLeft(groupModel, true);
            Log(sender, Level.Success, Resources.GROUP_UNASSIGN_ALL.AppendKvp(Resources.HOST_GROUP, groupModel));
        }

        /// <summary>
        /// The action data that carries a report's content (tables or a summary) to an action, as
        /// when the report completes.
        /// </summary>
        public ActionData GetActionData(ReportModel reportModel, BaseModel contentModel)
        {
            switch (contentModel)
            {
                case TableReportContentModel tableContentModel:
                    return new TableReportActionData(ExecutableState.Completed, reportModel, tableContentModel);
                case SummaryReportContentModel summaryContentModel:
                    return new SummaryReportActionData(ExecutableState.Completed, reportModel, this, cts) { BaseContent = summaryContentModel };
                default:
                    throw new NotSupportedException(contentModel?.GetType().Name);
            }
        }
    }
}
