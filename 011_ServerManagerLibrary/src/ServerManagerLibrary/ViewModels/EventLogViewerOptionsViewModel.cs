namespace ServerManagerLibrary
{
    /// <summary>The viewer options of an event log.</summary>
    public class EventLogViewerOptionsViewModel : LogViewerOptionsViewModel
    {
        public EventLogViewerOptionsViewModel() : base(LogTypes.EventLog) { }

        /// <summary>Whether information entries are shown (the event log's name for Info).</summary>
        public bool Information
        {
            get => Info;
            set
            {
                Info = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>Whether success and failure audit entries are shown; SelectEventLogFilterControl keeps them in the user's settings.</summary>
        public bool SuccessAudit
        {
            get => successAudit;
            set
            {
                successAudit = value;
                NotifyPropertyChanged();
            }
        }

        public bool FailureAudit
        {
            get => failureAudit;
            set
            {
                failureAudit = value;
                NotifyPropertyChanged();
            }
        }

        private bool successAudit = true;
        private bool failureAudit = true;
    }
}
