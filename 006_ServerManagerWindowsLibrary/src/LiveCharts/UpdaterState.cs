namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// Defines the posible states of an updater
    /// </summary>
    public enum UpdaterState
    {
        /// <summary>
        /// Running is zero, so a default-initialised updater state reads as Running.
        /// </summary>
        Running,
        Paused
    }
}
