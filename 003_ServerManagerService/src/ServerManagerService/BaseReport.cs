/*
 * Adapts the generic executable base to reports. It binds the shared reports object and fixes the
 * result type to REPORT. Each lifecycle step (started, completed, errored, recovered) becomes a
 * ReportActionData that carries that state and the report model, while subclasses supply the
 * report work itself.
 */
using ServerManagerLibrary;
using System;
using XPlatformShared;

namespace ServerManagerService
{
    public abstract class BaseReport : SuperExecutable<ReportModel, ReportsDat, ReportStateDat>
    {
        public BaseReport(ReportModel model, DateTime startDateTime, ISenderLogger logger)
            : base(ReportsObject.Instance, model, startDateTime, logger)
        { }

        public ResultTypes ResultType { get; } = ResultTypes.REPORT;

        protected override ActionData CreateStartActionData()
        {
            return new ReportActionData(ExecutableState.Started, Model);
        }

        public override ActionData CreateCompleteActionData(SResultModel result)
        {
            return new ReportActionData(ExecutableState.Completed, Model, result);
        }

        protected override ActionData CreateErrorActionData(SResultModel result)
        {
            return new ReportActionData(ExecutableState.Errored, Model, result);
        }

        protected override ActionData CreateRecoveredActionData(SResultModel result)
        {
            return new ReportActionData(ExecutableState.Recovered, Model, result);
        }

        public override void NotifyClientsStateUpdated()
        {
            // Clients receive whether the manager is running this report now, together with the
            // last result and the last and next execution times held in State.
            bool isActive = ManagerObject.Instance.IsRunning(Model);
            roapObject.OnRunningStateUpdated(Model.Id, new MonitorStatusModel(isActive, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));
        }
    }
}
