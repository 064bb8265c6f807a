using System.Collections.ObjectModel;

namespace ServerManagerLibrary
{
    /// <summary>A monitor document's tab of charts (T: ChartViewModel or RealTimeChartViewModel).</summary>
    public abstract class BaseChartsTabViewModel<T> : BaseViewModel where T : ChartViewModel
    {
        /// <summary>The points a real-time chart keeps.</summary>
        public const int MAX_VALUES = 60;

        public ObservableCollection<T> ChartVMs { get; } = new ObservableCollection<T>();
    }
}
