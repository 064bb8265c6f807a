namespace ServerManagerLibrary
{
    /// <summary>The criteria of an event log filter being edited.</summary>
    public class EventLogFilterCriteriaViewModel : BaseViewModel
    {
        public EventLogFilterCriteriaViewModel(EventLogFilterCriteriaModel model)
        {
            Model = model;
        }

        public EventLogFilterCriteriaModel Model { get; }
    }
}
