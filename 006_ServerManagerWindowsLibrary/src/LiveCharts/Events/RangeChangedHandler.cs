using ServerManagerWindowsLibrary.LiveCharts.Helpers;

namespace ServerManagerWindowsLibrary.LiveCharts.Events
{
    /// <summary>
    /// Every time a range is scrolled the library fires this event with the range information.
    /// </summary>
    /// <param name="eventArgs">Range changed data.</param>
    public delegate void RangeChangedHandler(RangeChangedEventArgs eventArgs);
}
