namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// Stacking mode for Column and Rows series, expressions contained in this enum are used to calculate the sum of the stack per row/column
    /// </summary>
    public enum StackMode
    {
        /// <summary>
        /// Represents the axis current value for the corresponding citasian position.
        /// </summary>
        Values,
        /// <summary>
        /// Represents the axis current value divided into 1.
        /// Use this value if you need your columns or rows to fill the entire axis instead of showing the stack values.
        /// </summary>
        Percentage
    }
}
