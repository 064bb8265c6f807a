using System;
using ServerManagerLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// Persisted run state of one monitor: a template run on a host. Each host/template pair has
    /// its own state file; the models are kept so that the state knows whose it is.
    /// </summary>
    public class BaseMonitorStateDat : BaseStateDat
    {
        public HostModel HostModel { get; set; }
        public TemplateModel TemplateModel { get; set; }

        public BaseMonitorStateDat(HostModel hostModel, TemplateModel templateModel)
            : base(GetStateFileName(hostModel, templateModel))
        {
            HostModel = hostModel;
            TemplateModel = templateModel;
        }

        /// <summary>
        /// Reloads the host and the template, so the state works on their current models. A host
        /// or template that is gone keeps the last model.
        /// </summary>
        public virtual void Refresh(BaseMonitor monitor)
        {
            HostModel = HostsObject.Instance.dat.GetItem(HostModel.Id) ?? HostModel;
            TemplateModel = TemplatesObject.Instance.dat.GetItem(TemplateModel.Id) ?? TemplateModel;
        }

        /// <summary>
        /// Called when a schedule exclusion starts for the monitor; a state that keeps live
        /// watchers clears them.
        /// </summary>
        public virtual void OnScheduleExclusionTriggered(DateTime dt, BaseMonitor monitor)
        {
        }

        public static string GetStateFileName(HostModel hostModel, TemplateModel templateModel)
        {
            return string.Format("State\\Monitors\\Monitor-{0}-{1}.state", hostModel.Id, templateModel.Id);
        }
    }
}
