namespace ServerManagerLibrary
{
    /// <summary>
    /// A monitor (a host's template) in the monitor hierarchy: a MonitorHierarchyModel of the
    /// service's monitor hierarchy object, under each monitor hierarchy group it is assigned to.
    /// </summary>
    public class MonitorHierarchyViewModel : BaseGroupAssigmentViewModel<MonitorHierarchyModel>
    {
        public MonitorHierarchyViewModel(TreeNodeViewModel parent, MonitorHierarchyModel model, bool lazyLoadChildren) : base(parent, model, lazyLoadChildren) { }

        /// <summary>
        /// The monitor's host and template ("host / template"), as the explorer's hosts and
        /// templates name them; the service gives a monitor no name of its own.
        /// </summary>
        public override string Name
        {
            get
            {
                var host = MainViewModel.Instance?.HostVMs.GetObjectModel(Model.HostId)?.Name ?? Model.HostId.ToString();
                var template = MainViewModel.Instance?.TemplateVMs.GetObjectModel(Model.TemplateId)?.Name ?? Model.TemplateId.ToString();
                return host + " / " + template;
            }
            set => base.Name = value;
        }
    }
}
