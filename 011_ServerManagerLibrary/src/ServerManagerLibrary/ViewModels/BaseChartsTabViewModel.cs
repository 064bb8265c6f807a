using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A monitor document's tab of charts (T: ChartViewModel or RealTimeChartViewModel). The history kinds fill their charts
    /// from the monitor's history (Load), which MonitorDocViewModel reads through the monitors object.
    /// </summary>
    public abstract class BaseChartsTabViewModel<T> : BaseViewModel where T : ChartViewModel
    {
        /// <summary>The points a real-time chart keeps.</summary>
        public const int MAX_VALUES = 60;

        protected BaseChartsTabViewModel(HostViewModel monitorVM)
        {
            MonitorVM = monitorVM;
        }

        /// <summary>The monitor: a host under its template.</summary>
        public HostViewModel MonitorVM { get; }

        public ObservableCollection<T> ChartVMs { get; } = new ObservableCollection<T>();

        /// <summary>Makes the tab's charts again from the monitor's history (oldest result first).</summary>
        public abstract void Load(IList<SResultModel> history);

        /// <summary>A chart of a value of each result of kind R in the history (oldest first).</summary>
        protected static ChartViewModel CreateChart<R>(string title, int colorIndex, IEnumerable<SResultModel> history, Func<R, double> value) where R : BaseResultModel
        {
            var points = history.Select(r => r.ResultModel).OfType<R>().Select(r => new VariableDataPoint(r.StartTime, new VariableModel(title, value(r)))).ToList();
            return new ChartViewModel(title, colorIndex) { Models = points, MaxValue = MaxOf(points) };
        }

        /// <summary>
        /// A chart of one line per item (a directory, a file, ...): a value of each item result of kind R, whether the history
        /// holds the items themselves or the runs that hold them.
        /// </summary>
        protected static ChartViewModel CreateSeriesChart<R>(string title, int colorIndex, IEnumerable<SResultModel> history, Func<R, double> value) where R : BaseItemResultModel
        {
            var items = history.SelectMany(r => r.ResultModel is BaseListCollectionResultModel run ? run.Items : new List<SResultModel> { r }).Select(r => r.ResultModel).OfType<R>();
            var series = items.GroupBy(r => r.FileName ?? r.Key).ToDictionary(g => g.Key, g => g.Select(r => new VariableDataPoint(r.StartTime, new VariableModel(g.Key, value(r)))).ToList());
            return new ChartViewModel(title, colorIndex) { SeriesModels = series, MaxValue = MaxOf(series.Values.SelectMany(p => p)) };
        }

        /// <summary>The top of a chart's range: its largest value (1 for a chart with none).</summary>
        protected static double MaxOf(IEnumerable<VariableDataPoint> points) => points.Select(p => p.Model.Value).DefaultIfEmpty(1).Max();
    }
}
