namespace ServerManagerLibrary
{
    /// <summary>Picks the schedule errors are sent on.</summary>
    public class SelectErrorScheduleViewModel : SelectScheduleViewModel
    {
        public SelectErrorScheduleViewModel(object parentVM) : base(parentVM) { }
    }
}
