namespace ServerManagerLibrary
{
    /// <summary>Picks the schedule of an object being edited; ParentVM is the tab it is on.</summary>
    public class SelectScheduleViewModel : SelectObjectsViewModel<ScheduleViewModel>
    {
        public SelectScheduleViewModel(object parentVM) : base(ExplorerObjectTypes.ScheduleGroup, false)
        {
            ParentVM = parentVM;
        }

        public object ParentVM { get; }
    }
}
