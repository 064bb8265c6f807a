namespace ServerManagerWindowsLibrary.LiveCharts.Dtos
{
    /// <summary>
    /// The control points of the curve segment that ends at a line series point.
    /// </summary>
    public class BezierData
    {
        public BezierData()
        {
        }

        public BezierData(CorePoint point)
        {
            Point1 = point;
            Point2 = point;
            Point3 = point;
        }

        public CorePoint Point1 { get; set; }
        public CorePoint Point2 { get; set; }
        public CorePoint Point3 { get; set; }
        public CorePoint StartPoint { get; set; }
    }
}
