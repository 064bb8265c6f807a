namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// The possible panning options
    /// </summary>
    public enum PanningOptions
    {
        /// <summary>
        /// Panning has not been set
        /// </summary>
        Unset,
        /// <summary>
        /// No panning allowed
        /// </summary>
        None,
        /// <summary>
        /// Panning in the horizontal
        /// </summary>
        X,
        /// <summary>
        /// Panning in the vertical
        /// </summary>
        Y,
        /// <summary>
        /// Panning in both, vertical and horizontal directions
        /// </summary>
        Xy
    }
}
