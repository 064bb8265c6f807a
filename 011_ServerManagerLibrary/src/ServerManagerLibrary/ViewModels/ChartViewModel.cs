using System.Collections.Generic;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A chart of a monitor's values over time (ChartViewModelItemControl): one line of Models, or one line per key of
    /// SeriesModels, with the warning and critical thresholds; the control hands back the series it drew (SeriesCollection,
    /// SeriesFormatter), whose types are the chart library's.
    /// </summary>
    public class ChartViewModel : BaseViewModel
    {
        public ChartViewModel(string title, int colorIndex)
        {
            Title = title;
            ColorIndex = colorIndex;
        }

        public string Title { get; }

        /// <summary>The colour of the chart's first line in the chart palette.</summary>
        public int ColorIndex { get; }

        public List<VariableDataPoint> Models { get; set; }

        public Dictionary<string, List<VariableDataPoint>> SeriesModels { get; set; }

        public FloatThresholdModel WarningCriteria { get; set; }

        public FloatThresholdModel CriticalCriteria { get; set; }

        /// <summary>The range of the values (the control widens it to take in the thresholds).</summary>
        public double MinValue { get; set; }

        public double MaxValue { get; set; }

        public object SeriesCollection { get; set; }

        public object SeriesFormatter { get; set; }

        public override string ToString() => Title;
    }
}
