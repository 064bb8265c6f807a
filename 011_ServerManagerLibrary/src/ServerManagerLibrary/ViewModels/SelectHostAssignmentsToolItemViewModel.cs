namespace ServerManagerLibrary
{
    /// <summary>Tool pane: the hosts assigned to the selected template or report. Its view is not built yet.</summary>
    public class SelectHostAssignmentsToolItemViewModel : ToolItemViewModel
    {
        public SelectHostAssignmentsToolItemViewModel() : base(Resources.HOST_ASSIGNMENTS) { }
    }
}
