namespace ServerManagerLibrary
{
    /// <summary>Where a tool pane docks.</summary>
    public enum ToolItemDockSide
    {
        Default,
        LeftTop,
        RightTop,
        LeftBottom
    }
}
