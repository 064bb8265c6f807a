namespace ServerManagerLibrary
{
    /// <summary>A view model told the size of the area its view has (ChartViewModelChartControl passes its scroll viewer's size).</summary>
    public interface ISizeChanged
    {
        void SizeChanged(double width, double height);
    }
}
