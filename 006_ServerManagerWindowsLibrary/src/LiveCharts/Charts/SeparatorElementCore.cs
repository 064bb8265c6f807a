namespace ServerManagerWindowsLibrary.LiveCharts.Charts
{
    /// <summary>
    /// One separator line of an axis and the value it stands at.
    /// </summary>
    public class SeparatorElementCore
    {
        public double Value { get; set; }
        public Definitions.Charts.ISeparatorElementView View { get; set; }
    }
}
