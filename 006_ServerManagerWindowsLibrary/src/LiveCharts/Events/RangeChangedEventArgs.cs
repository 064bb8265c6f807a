namespace ServerManagerWindowsLibrary.LiveCharts.Events
{
    /// <summary>
    /// An axis range that changed: its new limits and the axis.
    /// </summary>
    public class RangeChangedEventArgs
    {
        public double LeftLimitChange { get; set; }
        public double RightLimitChange { get; set; }
        public double Range { get; set; }
        public object Axis { get; set; }
    }

    /// <summary>
    /// An axis range about to change; setting Cancel keeps the old one.
    /// </summary>
    public class PreviewRangeChangedEventArgs : RangeChangedEventArgs
    {
        public bool Cancel { get; set; }
        public double PreviewMinValue { get; set; }
        public double PreviewMaxValue { get; set; }
    }
}
