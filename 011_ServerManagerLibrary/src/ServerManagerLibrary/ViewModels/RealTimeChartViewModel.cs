using System;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A chart of a monitor's values as they arrive (MonitorRealTimeItemControl): Add passes each value to the control
    /// showing the chart (OnNewValueReceived), which keeps the last BaseChartsTabViewModel.MAX_VALUES points.
    /// </summary>
    public class RealTimeChartViewModel : ChartViewModel
    {
        public RealTimeChartViewModel(string title, int colorIndex) : base(title, colorIndex)
        {
            IsWaitingForResult = true;
        }

        /// <summary>True once a control has made the chart's series; a control made later reuses them.</summary>
        public bool Initialized => IsInitialized;

        public Action<VariableDataPoint> OnNewValueReceived { get; set; }

        /// <summary>The line the values are added to (the chart library's series).</summary>
        public object LineSeries { get; set; }

        public void Add(VariableDataPoint point) => OnNewValueReceived?.Invoke(point);
    }
}
