using System;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LiveCharts;
using ServerManagerWindowsLibrary.LiveCharts.Configurations;
using ServerManagerWindowsLibrary.LiveCharts.Wpf;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for MonitorRealTimeItemControl.xaml
    /// </summary>
    public partial class MonitorRealTimeItemControl : UserControl
    {
        /// <summary>
        /// Null when the DataContext is not a RealTimeChartViewModel; every use below checks or
        /// returns early on that.
        /// </summary>
        public RealTimeChartViewModel VM => DataContext as RealTimeChartViewModel;

        public SeriesCollection SeriesCollection { get; set; }
        public Func<double, string> SeriesFormatter { get; set; }

        public LineSeries LineSeries;

        public MonitorRealTimeItemControl()
        {
            InitializeComponent();
            Loaded += Control_Loaded;
        }

        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unhooked on first run so a later Loaded, such as a tab switch, does not rebuild
                // the chart or add handlers twice.
                Loaded -= Control_Loaded;

                //- real-time chart colors.
                int ci = (VM as ChartViewModel)?.ColorIndex ?? 0;
                string[] CHART_COLORS_REALTIME = {"#1976d2", "#388e3c", "#7b1fa2",
                                                  "#f57c00", "#d32f2f", "#fbc02d"};
                // Wraps any color index into the six-entry palette, so index 7 picks the second
                // color.
                ci %= CHART_COLORS_REALTIME.Length;

                chartCtrl.SeriesColors = new ColorsCollection();
                chartCtrl.SeriesColors.Add((System.Windows.Media.Color)(System.Windows.Media.ColorConverter.ConvertFromString(CHART_COLORS_REALTIME[ci])));

                // The palette is applied even without a view model; only the series setup needs
                // one.
                if (VM is null) return;

                // The series lives on the view model so a recreated control reuses its history
                // instead of starting empty.
                if (!VM.Initialized)
                {
                    VM.InitializationComplete();

                    // Set on both branches so new points always go to the control currently
                    // showing the chart.
                    VM.OnNewValueReceived = OnNewValueRecieved;

                    // X is the point time in ticks, which is why the axis formatter turns a double
                    // back into a DateTime.
                    var dayConfig = Mappers.Xy<VariableDataPoint>()
                        .X(model => (double)model.DateTime.Ticks)   //use DateTime.Ticks as X
                        .Y(model => model.Model.DoubleValue);           //use the value property as Y

                    SeriesCollection = new SeriesCollection(dayConfig);

                    SeriesFormatter = v =>
                    {
                        // Shows only minutes and seconds, so points an hour apart get the same
                        // label.
                        return (new DateTime((long)v)).ToString("mm:ss");
                    };

                    LineSeries = new LineSeries
                    {
                        Title = VM.Title,
                        Values = new ChartValues<VariableDataPoint>(),
                        PointGeometry = null,
                        LineSmoothness = 0.1d
                    };

                    SeriesCollection.Add(LineSeries);

                    VM.SeriesCollection = SeriesCollection;
                    VM.SeriesFormatter = SeriesFormatter;
                    VM.LineSeries = LineSeries;

                    // The XAML binds to these properties, so the chart stays blank until they are
                    // raised.
                    VM.NotifyPropertyChanged(nameof(VM.SeriesCollection));
                    VM.NotifyPropertyChanged(nameof(VM.SeriesFormatter));
                }
                else
                {
                    VM.OnNewValueReceived = OnNewValueRecieved;

                    SeriesCollection = (SeriesCollection)VM.SeriesCollection;
                    SeriesFormatter = (Func<double, string>)VM.SeriesFormatter;
                    LineSeries = (LineSeries)VM.LineSeries;
                }
            }
            catch (Exception ex)
            {
                MainViewModel.Instance.Log(ex);
            }
        }

        private void OnNewValueRecieved(VariableDataPoint dp)
        {
            try
            {
                if (VM?.IsWaitingForResult ?? false)
                {
                    VM.IsWaitingForResult = false;
                }

                if (LineSeries != null)
                {
                    LineSeries.Values.Add(dp);

                    // Keeps at most MAX_VALUES + 2 points, dropping the oldest one each time a new
                    // point goes past that.
                    if (LineSeries.Values.Count > BaseChartsTabViewModel<RealTimeChartViewModel>.MAX_VALUES + 2)
                        LineSeries.Values.RemoveAt(0);
                }
            }
            catch (Exception e)
            {
                // Errors here go to the user, while errors in Control_Loaded are only logged.
                Commands.DisplayException.Invoke(e);
            }
        }

    }
}
