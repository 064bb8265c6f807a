namespace ServerManagerWindowsLibrary.LiveCharts.Dtos
{
    /// <summary>
    /// The measured size of an axis label, and the rotation it is drawn with.
    /// </summary>
    public class LabelEvaluation
    {
        public LabelEvaluation(double angle, double width, double height)
        {
            LabelAngle = angle;
            ActualWidth = width;
            ActualHeight = height;
        }

        public double LabelAngle { get; set; }
        public double ActualWidth { get; set; }
        public double ActualHeight { get; set; }
    }
}
