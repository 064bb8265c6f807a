namespace ServerManagerLibrary
{
    /// <summary>The viewer options of an event log.</summary>
    public class EventLogViewerOptionsViewModel : LogViewerOptionsViewModel
    {
        public EventLogViewerOptionsViewModel() : base(LogTypes.EventLog) { }
    }
}
