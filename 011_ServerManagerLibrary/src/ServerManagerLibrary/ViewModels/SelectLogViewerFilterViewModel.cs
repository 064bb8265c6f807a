namespace ServerManagerLibrary
{
    /// <summary>The filter a log viewer applies to a log (LogViewerOptionsViewModel.SelectFilterVM): its log kind picks the filter view.</summary>
    public class SelectLogViewerFilterViewModel : BaseViewModel
    {
        public SelectLogViewerFilterViewModel(LogTypes logType)
        {
            LogType = logType;
        }

        public LogTypes LogType { get; }

        /// <summary>The filter applied; null shows every entry.</summary>
        public FilterModel FilterModel { get; set; }
    }
}
