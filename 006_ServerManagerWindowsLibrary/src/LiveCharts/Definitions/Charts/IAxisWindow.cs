namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Charts
{
    /// <summary>
    /// A band of an axis (a day, a month) whose separators are placed at its own steps.
    /// </summary>
    public interface IAxisWindow
    {
        double MinimumSeparatorWidth { get; }
    }
}
