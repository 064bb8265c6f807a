namespace ServerManagerLibrary
{
    /// <summary>Tool pane: the progress lines of a test or command. Its view is not built yet.</summary>
    public class VerboseWindowViewModel : ToolItemViewModel
    {
        public VerboseWindowViewModel() : base(Resources.VERBOSE) { }

        public BaseVerboseViewModel VerboseVM { get; } = new BaseVerboseViewModel();
    }
}
