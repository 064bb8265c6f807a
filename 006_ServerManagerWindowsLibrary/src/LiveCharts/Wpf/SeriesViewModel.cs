namespace ServerManagerWindowsLibrary.LiveCharts.Wpf
{
    /// <summary>
    /// A series as a legend lists it.
    /// </summary>
    public class SeriesViewModel
    {
        public string Title { get; set; }
        public System.Windows.Media.Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public System.Windows.Media.Brush Fill { get; set; }
    }
}
