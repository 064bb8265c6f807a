namespace ServerManagerLibrary
{
    /// <summary>Tool pane: the messages of the console's commands. Its view is not built yet.</summary>
    public class MessageWindowViewModel : ToolItemViewModel
    {
        public MessageWindowViewModel() : base(Resources.MESSAGES) { }
    }
}
