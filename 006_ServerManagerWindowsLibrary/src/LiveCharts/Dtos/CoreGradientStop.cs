namespace ServerManagerWindowsLibrary.LiveCharts.Dtos
{
    /// <summary>
    /// One stop of a heat series' colour gradient: a colour at an offset from 0 to 1.
    /// </summary>
    public struct CoreGradientStop
    {
        public double Offset { get; set; }
        public CoreColor Color { get; set; }
    }
}
