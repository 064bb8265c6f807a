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
    }
}
