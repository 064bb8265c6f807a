namespace ServerManagerLibrary
{
    /// <summary>Tool pane: the service's output as it arrives. Its view is not built yet (issue 16).</summary>
    public class ServerOutputViewModel : ToolItemViewModel
    {
        public ServerOutputViewModel() : base(Resources.SERVER_OUTPUT) { }
    }
}
