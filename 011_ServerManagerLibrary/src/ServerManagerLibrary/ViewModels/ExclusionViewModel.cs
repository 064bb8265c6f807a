namespace ServerManagerLibrary
{
    /// <summary>One day and time span a schedule does not run.</summary>
    public class ExclusionViewModel : BaseViewModel
    {
        public ExclusionViewModel(DayTimeExclusionsViewModel parent, DayTimeXItemModel model)
        {
            Parent = parent;
            Model = model;
        }

        public DayTimeExclusionsViewModel Parent { get; }

        public DayTimeXItemModel Model { get; }
    }
}
