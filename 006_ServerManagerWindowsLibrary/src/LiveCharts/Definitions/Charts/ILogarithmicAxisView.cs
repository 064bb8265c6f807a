namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Charts
{
    /// <summary>
    /// Base must be positive and not 1, or the logarithm is undefined.
    /// </summary>
    public interface ILogarithmicAxisView : IAxisView
    {
        /// <summary>
        /// Gets or sets the logarithmic base.
        /// </summary>
        /// <value>
        /// The logarithmic base.
        /// </value>
        double Base { get; set; }
    }
}
