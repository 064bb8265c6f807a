namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Charts
{
    /// <seealso cref="LiveCharts.Definitions.Charts.IAxisView" />
    public interface IWindowAxisView : IAxisView
    {
        /// <summary>
        /// Sets the selected window.
        /// </summary>
        /// <param name="window">The window.</param>
        void SetSelectedWindow(IAxisWindow window);
    }
}
