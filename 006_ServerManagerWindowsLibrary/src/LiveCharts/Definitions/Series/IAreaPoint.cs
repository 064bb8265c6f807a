namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Series
{
    /// <summary>
    /// Lets a series ask for a point's diameter without knowing the point's concrete view type.
    /// </summary>
    public interface IAreaPoint
    {
        /// <summary>
        /// Gets the diameter of the point.
        /// </summary>
        double GetPointDiameter();
    }
}
