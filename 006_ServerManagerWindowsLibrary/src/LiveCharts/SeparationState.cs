namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// Defines possible statuses of a Separator
    /// </summary>
    public enum SeparationState
    {
        /// <summary>
        /// Remove is zero, so an uninitialised state reads as Remove.
        /// </summary>
        Remove,
        Keep,
        InitialAdd
    }
}
