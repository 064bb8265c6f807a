/*
 * Shows one disk's space as a pie chart of the current used/free split and as a line chart of its
 * history, with optional warning and critical threshold lines. The constructor builds the history
 * collection with a mapper that turns timestamps into hours, an axis formatter that reverses that
 * mapping, and colour lists for both charts. On the first Loaded event, the control hands its
 * collections and formatter to the DataContext view model. It then fills the pie from the item's
 * current result and rebuilds the history from the results the parent view model stores under this
 * item's Title. Errors during loading are logged, not thrown.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LiveCharts;
using ServerManagerWindowsLibrary.LiveCharts.Wpf;
using Configurations = ServerManagerWindowsLibrary.LiveCharts.Configurations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using XPlatformShared.Formatting;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for DiskSpaceMonitorPieChartControl.xaml
    /// </summary>
    public partial class DiskSpaceMonitorPieChartControl : UserControl
    {
        /// <summary>
        /// One plotted point: the mapper turns DateTime into X, and Value is used directly as Y (GB
        /// for disk sizes, or a threshold level).
        /// </summary>
        public class SeriesModel
        {
            public DateTime DateTime { get; set; }
            public Double Value { get; set; }
        }

        /// <summary>
        /// Shared with the view model through its binding; Update clears and refills it.
        /// </summary>
        private SeriesCollection SeriesCollection { get; set; }
        private Func<Double, String> SeriesFormatter { get; set; }
        /// <summary>
        /// Filled once by InitializePieChart; a second call would add duplicate slices.
        /// </summary>
        private SeriesCollection PieSeriesCollection { get; set; } = new SeriesCollection();

        public DiskSpaceMonitorPieChartControl() : base()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(UserControl_Loaded);

            // X is hours since DateTime.MinValue: Ticks divided by the 36,000,000,000 ticks in an
            // hour, so a point 90 minutes after MinValue maps to 1.5.
            var mapper = Configurations.Mappers
                    .Xy<SeriesModel>().X(i => ((Double)i.DateTime.Ticks) / TimeSpan.FromHours(1).Ticks)
                    .Y(i => i.Value);
            this.SeriesCollection = new SeriesCollection(mapper);
            // Reverses the mapper by multiplying hours back into ticks. Negative axis values
            // produce null, so no label is drawn. Conversion errors, such as a tick count out of
            // DateTime range, are logged and also produce null.
            this.SeriesFormatter = delegate (Double value)
            {
                try
                {
                    if (value < 0) return null;
                    var dateTime = new DateTime((long)(value * TimeSpan.FromHours(1).Ticks));
                    return dateTime.ToShortDisplayString();
                }
                catch (Exception e)
                {
                    MainViewModel.Instance.Log(e);
                }
                return null;
            };

            // LiveCharts assigns colours by series position, so the first pie series, Used, is
            // blue and the second, Free, is green.
            var pieChartColors = new[] {
                (Color)ColorConverter.ConvertFromString("#1976d2"), // Blue 700
                (Color)ColorConverter.ConvertFromString("#388e3c"), // Green 700 
            };
            pieCtrl.SeriesColors = new ColorsCollection();
            pieCtrl.SeriesColors.AddRange(pieChartColors.ToList());

            // The order is reversed from the pie because Update adds the Free series before the
            // Used series; this keeps Used blue and Free green in both charts.
            var historyCtrlColors = new[] {
                (Color)ColorConverter.ConvertFromString("#388e3c"), // Green 700 
                (Color)ColorConverter.ConvertFromString("#1976d2"), // Blue 700
            };
            historyCtrl.SeriesColors = new ColorsCollection();
            historyCtrl.SeriesColors.AddRange(historyCtrlColors.ToList());
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unsubscribing first keeps the setup to one run, because Loaded can fire again
                // when the control re-enters the visual tree.
                this.Loaded -= new RoutedEventHandler(UserControl_Loaded);

                // A DataContext of another type throws here and is caught and logged below, so no
                // chart data gets wired.
                var vm = (DiskSpaceMonitorHistoryItemViewModel)this.DataContext;
                vm.PieSeriesCollection = this.PieSeriesCollection;
                vm.SeriesCollection = this.SeriesCollection;
                vm.SeriesFormatter = this.SeriesFormatter;
                // The properties were replaced rather than mutated, so bindings only see the new
                // objects after these notifications.
                vm.NotifyPropertyChanged(nameof(vm.PieSeriesCollection));
                vm.NotifyPropertyChanged(nameof(vm.SeriesCollection));
                vm.NotifyPropertyChanged(nameof(vm.SeriesFormatter));

                InitializePieChart(vm.ItemVM);

                // Gets the results recorded for this item; the lookup key is the view model's
                // Title.
                var key = vm.ParentVM.Groups[vm.Title];
                this.Update(key);
            }
            catch (Exception ex)
            {
                MainViewModel.Instance.Log(ex);
            }
        }

        /// <summary>
        /// Slice sizes are percentages, but the labels show the size strings; a null string shows
        /// as an empty label.
        /// </summary>
        private void InitializePieChart(DiskSpaceMonitorItemResultModel itemRM)
        {
            PieSeriesCollection.Add(new PieSeries
            {
                Title = ServerManagerLibrary.Resources.USED,
                Values = new ChartValues<Double> { itemRM.PercentUsed },
                DataLabels = true,
                LabelPoint = delegate (ChartPoint i) {
                    return itemRM.UsedSpaceString ?? "";
                }
            });
            PieSeriesCollection.Add(new PieSeries
            {
                Title = ServerManagerLibrary.Resources.FREE,
                Values = new ChartValues<Double> { itemRM.PercentFree },
                DataLabels = true,
                LabelPoint = delegate (ChartPoint i) {
                    return itemRM.FreeSpaceString ?? "";
                }
            });
        }

        /// <summary>
        /// Rebuilds the history chart from scratch. It builds four parallel point lists with one
        /// entry per disk result, then wraps them in line series and adds only the enabled
        /// threshold lines.
        /// </summary>
        private void Update(List<SResultModel> results)
        {
            var vm = (DiskSpaceMonitorHistoryItemViewModel)this.DataContext;
            SeriesCollection.Clear();

            var maxValue = vm.MaxValue;
            var usedSeriesValues = new List<SeriesModel>();
            var freeSeriesValues = new List<SeriesModel>();
            var warningSeriesValues = new List<SeriesModel>();
            var criticalSeriesValues = new List<SeriesModel>();
            var monitor = (DiskSpaceMonitorModel)vm.MonitorVM.Template.TypeModel;
            DiskSpaceMonitorItemModel itemM = null;
            // CurrentDisk reads the settings stored under the all-disks entry, and SpecifiedDisks
            // reads them by this item's Name. Any other scan type leaves itemM null and ends in
            // the exception below.
            switch (monitor.ScanMethodType)
            {
                case DiskMonitorScanMethodTypes.CurrentDisk:
                    itemM = monitor.GetDisk(ServerManagerLibrary.Resources.PARENTHESIS_ALL);
                    break;
                case DiskMonitorScanMethodTypes.SpecifiedDisks:
                    itemM = monitor.GetDisk(vm.Name);
                    break;
            }
            if (itemM == null)
            {
                throw new KeyNotFoundException();
            }
            // Each threshold is resolved once in GB against maxValue, so it plots as a flat line
            // across all timestamps.
            var warningY = itemM.WarningSizeModel.GetThresholdGBs(maxValue);
            var criticalY = itemM.CriticalSizeModel.GetThresholdGBs(maxValue);

            foreach (var result in results)
            {
                // Results without a disk item model are skipped entirely, so the four lists always
                // stay the same length.
                if (!(result.ResultModel is DiskSpaceMonitorItemResultModel itemRM))
                {
                    continue;
                }
                usedSeriesValues.Add(new SeriesModel
                {
                    DateTime = result.StartTime,
                    Value = BinarySize.ConvertToUnits(itemRM.UsedSpace, "GB")
                });
                // Free is drawn as a flat line at maxValue, marking the top of the scale over the
                // Used area.
                freeSeriesValues.Add(new SeriesModel
                {
                    DateTime = result.StartTime,
                    Value = maxValue
                });
                warningSeriesValues.Add(new SeriesModel
                {
                    DateTime = result.StartTime,
                    Value = warningY
                });
                criticalSeriesValues.Add(new SeriesModel
                {
                    DateTime = result.StartTime,
                    Value = criticalY
                });
            }

            // The fill is a semi-transparent version of the pie's blue, so the Free line stays
            // visible behind it.
            var usedSeriesView = new LineSeries
            {
                Title = ServerManagerLibrary.Resources.USED,
                Values = new ChartValues<SeriesModel>(usedSeriesValues),
                PointGeometry = null,
                LineSmoothness = 0.1,
                Fill = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#801976d2"))
            };
            var freeSeriesView = new LineSeries
            {
                Title = ServerManagerLibrary.Resources.FREE,
                Values = new ChartValues<SeriesModel>(freeSeriesValues),
                PointGeometry = null,
                LineSmoothness = 0.1
            };
            var warningSeriesView = new LineSeries
            {
                Title = ServerManagerLibrary.Resources.THRESHOLD_WARNING_TITLE,
                Values = new ChartValues<SeriesModel>(warningSeriesValues),
                PointGeometry = null,
                Fill = new SolidColorBrush(Colors.Transparent),
                Stroke = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#fbc02d"))
            };
            var criticalSeriesView = new LineSeries
            {
                Title = ServerManagerLibrary.Resources.THRESHOLD_CRITICAL_TITLE,
                Values = new ChartValues<SeriesModel>(criticalSeriesValues),
                PointGeometry = null,
                Fill = new SolidColorBrush(Colors.Transparent),
                Stroke = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#d32f2f"))
            };
            // This order decides the colours: Free takes the first history colour and Used the
            // second.
            var seriesViews = new List<LineSeries>
            {
                freeSeriesView,
                usedSeriesView
            };
            // Threshold points are always built, but a threshold line is added to the chart only
            // when that threshold is enabled.
            if (itemM.WarningSizeModel.MaxEnabled) {
                seriesViews.Add(warningSeriesView);
            }
            if (itemM.CriticalSizeModel.MaxEnabled)
            {
                seriesViews.Add(criticalSeriesView);
            }
            SeriesCollection.AddRange(seriesViews);

            // The same result list is also passed to the view model, which builds its metadata
            // from it.
            vm.AddMetaData(results);
        }
    }
}
