namespace ServerManagerLibrary
{
    /// <summary>Tool pane: the test run of the selected template. Its view is not built yet.</summary>
    public class TemplateTestToolItemViewModel : ToolItemViewModel
    {
        public TemplateTestToolItemViewModel() : base(Resources.TEMPLATE_TEST) { }
    }
}
