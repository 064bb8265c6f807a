namespace ServerManagerWindowsLibrary.LiveCharts.Dtos
{
    /// <summary>
    /// A point in chart drawing coordinates.
    /// </summary>
    public struct CorePoint
    {
        public CorePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}
