namespace ServerManagerLibrary
{
    /// <summary>
    /// The monitor hierarchy root of the explorer: the monitor hierarchy groups, nested by
    /// ParentId, with the monitors assigned to each (the service's monitor hierarchy object).
    /// </summary>
    public class MonitorHierarchysViewModel : BaseGroupAssigmentsViewModel<MonitorHierarchyModel, MonitorHierarchyViewModel, MonitorHierarchyGroupViewModel>
    {
        public const string OBJECT_ID = MainViewModel.MONITOR_HIERARCHYS_OBJECT_ID;

        public MonitorHierarchysViewModel() : base(Resources.MONITOR_HIERARCHY, OBJECT_ID, ExplorerObjectTypes.MonitorHierarchyGroup) { }

        protected override MonitorHierarchyViewModel CreateObjectViewModel(TreeNodeViewModel parent, MonitorHierarchyModel model) => new MonitorHierarchyViewModel(parent, model, false);

        protected override MonitorHierarchyGroupViewModel CreateGroupViewModel(TreeNodeViewModel parent, GroupModel model) => new MonitorHierarchyGroupViewModel(parent, model);
    }
}
