namespace ServerManagerLibrary
{
    /// <summary>
    /// An action fired by a filter of a log template: the filter, the actions, and the kind of log
    /// the filter reads.
    /// </summary>
    public class FilterActionViewModel : BaseViewModel
    {
        public FilterActionViewModel(LogTypes logType)
        {
            LogType = logType;
        }

        public LogTypes LogType { get; }

        public uint FilterId { get; set; }

        public FkIdsModel ActionIds { get; } = new FkIdsModel();
    }
}
