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

        public static string GetStateFileName(HostModel hostModel, TemplateModel templateModel)
        {
            return string.Format("State\\Monitors\\Monitor-{0}-{1}.state", hostModel.Id, templateModel.Id);
        }
    }
}
