namespace ServerManagerLibrary
{
    /// <summary>Tool pane: the history of a monitor. Its view is not built yet (issue 16).</summary>
    public class HistoryToolItemViewModel : ToolItemViewModel
    {
        public HistoryToolItemViewModel() : base(Resources.HISTORY) { }
    }
}
