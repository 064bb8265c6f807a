namespace ServerManagerLibrary
{
    /// <summary>Tool pane: the templates assigned to the selected host. Its view is not built yet.</summary>
    public class SelectTemplateAssignmentsToolItemViewModel : ToolItemViewModel
    {
        public SelectTemplateAssignmentsToolItemViewModel() : base(Resources.TEMPLATE_ASSIGNMENTS) { }
    }
}
