namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Charts
{
    /// <summary>
    /// The control that draws an axis.
    /// </summary>
    public interface IAxisView
    {
        string Title { get; set; }
    }
}
