namespace ServerManagerLibrary
{
    /// <summary>
    /// What a log viewer shows of a log: its kind, and whether and how the entries are read in
    /// pages. The console asks for it before it opens a log (Commands.Get*ViewerOptionsViewModel).
    /// </summary>
    public class LogViewerOptionsViewModel : BaseViewModel
    {
        public const int DEFAULT_PAGE_SIZE = 1000;

        public LogViewerOptionsViewModel(LogTypes logType)
        {
            LogType = logType;
            SelectFilterVM = new SelectLogViewerFilterViewModel(logType);
        }

        public LogTypes LogType { get; }

        /// <summary>The filter the viewer applies; LogTypeFilterTemplateSelector picks its view by the log kind.</summary>
        public SelectLogViewerFilterViewModel SelectFilterVM { get; }

        /// <summary>Whether the viewer offers paging; local files are read whole.</summary>
        public bool IsPagingOptionEnabled { get; set; } = true;

        /// <summary>The entries read per page.</summary>
        public int PageSize { get; set; } = DEFAULT_PAGE_SIZE;

        /// <summary>Which levels the viewer shows (for a cloud audit log: success, notice, failure); the filter controls keep them in the user's settings.</summary>
        public bool Info
        {
            get => info;
            set
            {
                info = value;
                NotifyPropertyChanged();
            }
        }

        public bool Warning
        {
            get => warning;
            set
            {
                warning = value;
                NotifyPropertyChanged();
            }
        }

        public bool Critical
        {
            get => critical;
            set
            {
                critical = value;
                NotifyPropertyChanged();
            }
        }

        private bool info = true;
        private bool warning = true;
        private bool critical = true;
    }
}
