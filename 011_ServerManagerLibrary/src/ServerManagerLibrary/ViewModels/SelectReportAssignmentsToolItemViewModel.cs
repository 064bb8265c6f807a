namespace ServerManagerLibrary
{
    /// <summary>Tool pane: the reports assigned to the selected host. Its view is not built yet.</summary>
    public class SelectReportAssignmentsToolItemViewModel : ToolItemViewModel
    {
        public SelectReportAssignmentsToolItemViewModel() : base(Resources.REPORT_ASSIGNMENTS) { }
    }
}
