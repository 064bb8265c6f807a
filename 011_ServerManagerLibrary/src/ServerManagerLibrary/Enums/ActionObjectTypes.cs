namespace ServerManagerLibrary
{
    /// <summary>What an action reports on, which decides the replacement tags its texts may hold (SelectTagUtil); none: all tags.</summary>
    public enum ActionObjectTypes : byte
    {
        Template = 0,
        Report = 1,
    }
}
