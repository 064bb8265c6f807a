/*
 * Draws a ChartViewModel's data as a line chart. The constructor sets up a mapper that turns each
 * point's time into fractional hours and a formatter that turns hours back into a label. On the
 * first load the palette is rotated by ColorIndex and Refresh fills the series. The collection and
 * formatter are then handed to the view model with change notifications so its bindings pick them
 * up. Errors during loading and formatting are logged through MainViewModel instead of being
 * thrown.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LiveCharts;
using ServerManagerWindowsLibrary.LiveCharts.Configurations;
using ServerManagerWindowsLibrary.LiveCharts.Wpf;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for ChartViewModelItemControl.xaml
    /// </summary>
    public partial class ChartViewModelItemControl : UserControl
    {
        /// <summary>
        /// Owned by this control and handed to the view model on load; Refresh clears and refills
        /// it.
        /// </summary>
        public SeriesCollection SeriesCollection { get; set; }

        /// <summary>
        /// Axis label formatter, the inverse of the X mapping set in the constructor.
        /// </summary>
        public Func<double, string> SeriesFormatter { get; set; }

        private ChartViewModel VM
        {
            get { return DataContext as ChartViewModel; }
        }

        public ChartViewModelItemControl()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
            // X is the point's ticks divided by the ticks in one hour, that is, hours since
            // DateTime.MinValue; a point 90 minutes after that origin maps to 1.5. Y is the raw
            // value.
            CartesianMapper<SeriesModel> mapper = Mappers.Xy<SeriesModel>()
                  .X(i => (double)i.DateTime.Ticks / TimeSpan.FromHours(1).Ticks)
                  .Y(i => i.Value);
            // Passing the mapper here lets every series of SeriesModel points use it without
            // configuring its own.
            SeriesCollection = new SeriesCollection(mapper);
            SeriesFormatter = value =>
            {
                try
                {
                    // Negative ticks would make the DateTime constructor throw, so negative axis
                    // positions get no label.
                    if (value < 0)
                    {
                        return null;
                    }
                    // Reverses the mapper: 1.5 × 36,000,000,000 ticks per hour gives
                    // 54,000,000,000 ticks. Values beyond DateTime's range throw and reach the
                    // catch, which logs the error and returns null.
                    return new System.DateTime((long)(value * TimeSpan.FromHours(1).Ticks)).ToShortDisplayString();
                }
                catch (Exception exc)
                {
                    MainViewModel.Instance.Log(exc);
                }
                return null;
            };
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Unsubscribing makes the setup run only on the first load; a later reload keeps
                // the existing series.
                Loaded -= UserControl_Loaded;
                var vm = VM;
                if (vm != null)
                {
                    int index = VM?.ColorIndex ?? 0;
                    Color[] colors = new Color[]
                    {
                        (Color)ColorConverter.ConvertFromString("#1976d2"),
                        (Color)ColorConverter.ConvertFromString("#388e3c"),
                        (Color)ColorConverter.ConvertFromString("#7b1fa2"),
                        (Color)ColorConverter.ConvertFromString("#f57c00"),
                        (Color)ColorConverter.ConvertFromString("#d32f2f"),
                        (Color)ColorConverter.ConvertFromString("#fbc02d"),
                    };
                    // Wraps ColorIndex into the six-entry palette, and the loop adds all six
                    // colors starting from that entry. ColorIndex 8 gives index 2 and the order 2,
                    // 3, 4, 5, 0, 1, so charts with different ColorIndex values start on different
                    // colors.
                    index = index % colors.Length;
                    chartCtrl.SeriesColors = new ColorsCollection();
                    int colorIndex = index;
                    for (int i = 0; i < colors.Length; i++)
                    {
                        if (colorIndex >= colors.Length)
                        {
                            colorIndex = 0;
                        }
                        chartCtrl.SeriesColors.Add(colors[colorIndex]);
                        colorIndex++;
                    }
                    // The collection is filled before it is assigned, and the notifications follow
                    // the assignments so bindings read the new objects.
                    Refresh(vm);
                    vm.SeriesCollection = SeriesCollection;
                    vm.SeriesFormatter = SeriesFormatter;
                    vm.NotifyPropertyChanged("SeriesCollection");
                    vm.NotifyPropertyChanged("SeriesFormatter");
                }
            }
            catch (Exception exc)
            {
                MainViewModel.Instance.Log(exc);
            }
        }

        /// <summary>
        /// Per-key SeriesModels take precedence over the single Models list, and threshold points
        /// are built only in the Models branch. Data lines are added first, then the warning and
        /// critical series, each only when its criteria yielded a value.
        /// </summary>
        private void Refresh(ChartViewModel vm)
        {
            // remove all items
            SeriesCollection.Clear();
            var warningValues = new List<SeriesModel>();
            var criticalValues = new List<SeriesModel>();
            double? warningValue = null;
            double? criticalValue = null;
            if (vm.WarningCriteria != null)
            {
                warningValue = vm.WarningCriteria.GetValue();
            }
            if (vm.CriticalCriteria != null)
            {
                criticalValue = vm.CriticalCriteria.GetValue();
            }

            List<LineSeries> lines = new List<LineSeries>();
            if (vm.SeriesModels != null)
            {
                foreach (var kv in vm.SeriesModels)
                {
                    var values = new List<SeriesModel>();
                    foreach (VariableDataPoint item in kv.Value)
                    {
                        values.Add(new SeriesModel { DateTime = item.DateTime, Value = item.Model.DoubleValue });
                    }
                    // An empty or null key falls back to the generic value title.
                    string title = string.IsNullOrEmpty(kv.Key) ? ServerManagerLibrary.Resources.VALUE : kv.Key;
                    ChartValues<SeriesModel> chartValues = new ChartValues<SeriesModel>(values);
                    LineSeries ls = new LineSeries
                    {
                        Title = title,
                        Values = chartValues,
                        PointGeometry = null,
                        LineSmoothness = 0.1
                    };
                    lines.Add(ls);
                }
            }
            else if (vm.Models != null)
            {
                var values = new List<SeriesModel>();
                foreach (VariableDataPoint item in vm.Models)
                {
                    values.Add(new SeriesModel { DateTime = item.DateTime, Value = item.Model.DoubleValue });
                    // A threshold outside the current range widens vm.MinValue or vm.MaxValue so
                    // its line stays in view; a range of 0–80 with warning 90 raises MaxValue to
                    // 90.
                    if (warningValue != null)
                    {
                        if (warningValue > vm.MaxValue)
                        {
                            vm.MaxValue = warningValue.Value;
                        }
                        if (warningValue < vm.MinValue)
                        {
                            vm.MinValue = warningValue.Value;
                        }
                        // One threshold point per data point, at the same time, draws a flat line
                        // over exactly the span of the data.
                        warningValues.Add(new SeriesModel { DateTime = item.DateTime, Value = warningValue.Value });
                    }
                    if (criticalValue != null)
                    {
                        if (criticalValue > vm.MaxValue)
                        {
                            vm.MaxValue = criticalValue.Value;
                        }
                        if (criticalValue < vm.MinValue)
                        {
                            vm.MinValue = criticalValue.Value;
                        }
                        criticalValues.Add(new SeriesModel { DateTime = item.DateTime, Value = criticalValue.Value });
                    }
                }
                ChartValues<SeriesModel> chartValues = new ChartValues<SeriesModel>(values);
                LineSeries ls = new LineSeries
                {
                    Title = ServerManagerLibrary.Resources.VALUE,
                    Values = chartValues,
                    PointGeometry = null,
                    LineSmoothness = 0.1
                };
                lines.Add(ls);
            }
            // A transparent fill and an explicit stroke make the threshold series plain lines
            // colored independently of the palette.
            LineSeries warning = new LineSeries
            {
                Title = ServerManagerLibrary.Resources.THRESHOLD_WARNING_TITLE,
                Values = new ChartValues<SeriesModel>(warningValues),
                PointGeometry = null,
                Fill = new SolidColorBrush(Colors.Transparent),
                Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#fbc02d"))
            };
            LineSeries critical = new LineSeries
            {
                Title = ServerManagerLibrary.Resources.THRESHOLD_CRITICAL_TITLE,
                Values = new ChartValues<SeriesModel>(criticalValues),
                PointGeometry = null,
                Fill = new SolidColorBrush(Colors.Transparent),
                Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d32f2f"))
            };
            SeriesCollection.AddRange(lines);
            if (warningValue != null)
            {
                SeriesCollection.Add(warning);
            }
            if (criticalValue != null)
            {
                SeriesCollection.Add(critical);
            }
        }

        /// <summary>
        /// One chart point, a timestamp and a value, read by the mapper set in the constructor.
        /// </summary>
        public class SeriesModel
        {
            public System.DateTime DateTime { get; set; }
            public double Value { get; set; }
        }
    }
}
