namespace ServerManagerLibrary
{
    /// <summary>How a tool pane shows: docked, hidden at the side, or floating.</summary>
    public enum ToolItemState
    {
        Visible,
        Hidden,
        Floating
    }
}
