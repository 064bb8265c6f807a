namespace ServerManagerWindowsLibrary.LiveCharts.Events
{
    /// <summary>
    /// Every time a range is scrolled the library fires this event with a preview of the range information
    /// </summary>
    /// <param name="eventArgs">Range preview data.</param>
    public delegate void PreviewRangeChangedHandler(PreviewRangeChangedEventArgs eventArgs);
}
