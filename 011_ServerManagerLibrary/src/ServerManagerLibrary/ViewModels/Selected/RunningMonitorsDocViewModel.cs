namespace ServerManagerLibrary
{
    /// <summary>
    /// The monitors running now (View, Monitors), as the monitors object's StateUpdatedEvent tells (keyIds: the host's id
    /// and the template's).
    /// </summary>
    public class RunningMonitorsDocViewModel : BaseRunningDocViewModel<MonitorStatusTabViewModel>
    {
        public RunningMonitorsDocViewModel() : base(GeneralTabViewModel.MONITORS_OBJECT_ID) { }

        protected override bool IsItemOf(MonitorStatusTabViewModel item, uint[] keyIds) => item.MonitorVM.Id == keyIds[0] && item.MonitorVM.Template.Id == keyIds[1];

        /// <summary>A monitor of a host and a template the explorer knows.</summary>
        protected override MonitorStatusTabViewModel CreateItem(uint[] keyIds)
        {
            var main = MainViewModel.Instance;
            var host = main.HostVMs.GetObjectModel(keyIds[0]);
            var template = main.TemplateVMs.GetObjectModel(keyIds[1]);
            return host == null || template == null ? null : new MonitorStatusTabViewModel(new HostViewModel(main.HostVMs, host, false) { Template = template });
        }

        protected override void SetStatus(MonitorStatusTabViewModel item, MonitorStatusModel status) => item.StatusModel = status;

        public override string ToString() => Resources.RUNNING;
    }
}
