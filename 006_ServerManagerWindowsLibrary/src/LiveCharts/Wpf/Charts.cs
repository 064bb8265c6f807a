// Stand-in for the LiveCharts 0.9 WPF chart classes (SeriesCollection, ChartValues, Mappers, CartesianChart,
// PieChart, Axis, LineSeries, PieSeries, ColorsCollection), which 006 took into its own namespaces but of which
// it holds only the interfaces; LiveCharts.Wpf is not served here. Only the members the console's chart
// controls use: a line chart drawn from the mapped points, with the X axis labelled by its LabelFormatter,
// and a pie chart whose slices are the shares of the values, labelled by LabelPoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ServerManagerWindowsLibrary.LiveCharts.Configurations;
using ServerManagerWindowsLibrary.LiveCharts.Wpf;

namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>The values of a series.</summary>
    public class ChartValues<T> : ObservableCollection<T>
    {
        public ChartValues() { }

        public ChartValues(IEnumerable<T> values) : base(values) { }
    }

    /// <summary>The series of a chart and the mapper that turns their values into points.</summary>
    public class SeriesCollection : ObservableCollection<Series>
    {
        public SeriesCollection() { }

        public SeriesCollection(object configuration)
        {
            Configuration = configuration as IPointMapper;
        }

        public IPointMapper Configuration { get; }

        public void AddRange(IEnumerable<Series> series)
        {
            foreach (var s in series)
                Add(s);
        }

        /// <summary>The points of a series: through the mapper, or a number's index and value.</summary>
        internal List<ChartPoint> GetPoints(Series series)
        {
            var points = new List<ChartPoint>();
            int key = 0;
            foreach (var value in series.Values ?? new object[0])
            {
                var point = Configuration?.Map(key, value) ?? new ChartPoint { Instance = value, Key = key, X = key, Y = Convert.ToDouble(value, CultureInfo.InvariantCulture) };
                points.Add(point);
                key++;
            }
            return points;
        }
    }
}

namespace ServerManagerWindowsLibrary.LiveCharts.Configurations
{
    public interface IPointMapper
    {
        ChartPoint Map(int key, object value);
    }

    /// <summary>Maps a value to X and Y.</summary>
    public class CartesianMapper<T> : IPointEvaluator<T>, IPointMapper
    {
        private Func<T, double> x = v => 0, y = v => 0;

        public CartesianMapper<T> X(Func<T, double> predicate)
        {
            x = predicate;
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> predicate)
        {
            y = predicate;
            return this;
        }

        public void Evaluate(int key, T value, ChartPoint point)
        {
            point.X = x(value);
            point.Y = y(value);
        }

        public ChartPoint Map(int key, object value)
        {
            var point = new ChartPoint { Instance = value, Key = key };
            Evaluate(key, (T)value, point);
            return point;
        }
    }

    public static class Mappers
    {
        public static CartesianMapper<T> Xy<T>() => new CartesianMapper<T>();
    }
}

namespace ServerManagerWindowsLibrary.LiveCharts.Wpf
{
    public class ColorsCollection : List<Color> { }

    public class Series
    {
        public string Title { get; set; }
        public IList Values { get; set; }
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
    }

    public class LineSeries : Series
    {
        public Geometry PointGeometry { get; set; }
        public double LineSmoothness { get; set; }
    }

    public class PieSeries : Series
    {
        public bool DataLabels { get; set; }
        public Func<ChartPoint, string> LabelPoint { get; set; }
    }

    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty LabelFormatterProperty = DependencyProperty.Register(nameof(LabelFormatter), typeof(Func<double, string>), typeof(Axis),
            new FrameworkPropertyMetadata(null, (d, e) => ((Axis)d).Chart?.InvalidateVisual()));

        public Func<double, string> LabelFormatter
        {
            get => (Func<double, string>)GetValue(LabelFormatterProperty);
            set => SetValue(LabelFormatterProperty, value);
        }

        internal Chart Chart { get; set; }
    }

    /// <summary>A chart of its Series, coloured from SeriesColors in turn; redrawn when they change.</summary>
    public abstract class Chart : FrameworkElement
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(nameof(Series), typeof(SeriesCollection), typeof(Chart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => ((Chart)d).OnSeriesChanged(e)));

        public SeriesCollection Series
        {
            get => (SeriesCollection)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        public ColorsCollection SeriesColors { get; set; }

        protected readonly Typeface Typeface = new Typeface("Segoe UI");

        private void OnSeriesChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyCollectionChanged oldSeries)
                oldSeries.CollectionChanged -= OnChanged;
            if (e.NewValue is INotifyCollectionChanged newSeries)
                newSeries.CollectionChanged += OnChanged;
        }

        private void OnChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var series in Series ?? Enumerable.Empty<Series>())
            {
                if (series.Values is INotifyCollectionChanged values)
                {
                    values.CollectionChanged -= OnChanged;
                    values.CollectionChanged += OnChanged;
                }
            }
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        protected Color ColorOf(int index) => SeriesColors?.Count > 0 ? SeriesColors[index % SeriesColors.Count] : Colors.SteelBlue;

        protected FormattedText Text(string text, Brush brush) => new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface, 11, brush, 1.0);
    }

    public class CartesianChart : Chart
    {
        private const double Margin = 20;

        public CartesianChart()
        {
            AxisX.CollectionChanged += (s, e) =>
            {
                foreach (Axis axis in e.NewItems ?? new Axis[0])
                {
                    axis.Chart = this;
                    AddLogicalChild(axis);
                }
            };
        }

        public ObservableCollection<Axis> AxisX { get; } = new ObservableCollection<Axis>();

        protected override IEnumerator LogicalChildren => AxisX.GetEnumerator();

        protected override void OnRender(DrawingContext dc)
        {
            var series = Series;
            if (series == null || ActualWidth <= 2 * Margin || ActualHeight <= 2 * Margin)
                return;
            var lines = series.Select(s => (Series: s, Points: series.GetPoints(s))).ToList();
            var all = lines.SelectMany(l => l.Points).ToList();
            if (all.Count == 0)
                return;
            double minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = Math.Min(0, all.Min(p => p.Y)), maxY = all.Max(p => p.Y);
            double width = ActualWidth - 2 * Margin, height = ActualHeight - 2 * Margin;
            Point ToScreen(ChartPoint p) => new Point(Margin + (maxX > minX ? (p.X - minX) / (maxX - minX) : 0.5) * width,
                Margin + height - (maxY > minY ? (p.Y - minY) / (maxY - minY) : 0.5) * height);

            for (int i = 0; i < lines.Count; i++)
            {
                var points = lines[i].Points.Select(ToScreen).ToList();
                if (points.Count == 0)
                    continue;
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(points[0], false, false);
                    context.PolyLineTo(points.Skip(1).ToList(), true, false);
                }
                dc.DrawGeometry(null, new Pen(lines[i].Series.Stroke ?? new SolidColorBrush(ColorOf(i)), 2), geometry);
            }
            var formatter = AxisX.FirstOrDefault()?.LabelFormatter ?? (v => v.ToString(CultureInfo.CurrentCulture));
            dc.DrawText(Text(formatter(minX), Brushes.Gray), new Point(Margin, Margin + height));
            var last = Text(formatter(maxX), Brushes.Gray);
            dc.DrawText(last, new Point(Math.Max(Margin, Margin + width - last.Width), Margin + height));
        }
    }

    public class PieChart : Chart
    {
        protected override void OnRender(DrawingContext dc)
        {
            var series = Series;
            if (series == null || ActualWidth <= 0 || ActualHeight <= 0)
                return;
            var slices = series.Select(s => (Series: s, Point: series.GetPoints(s).FirstOrDefault())).Where(s => s.Point != null).ToList();
            double total = slices.Sum(s => s.Point.Y);
            if (total <= 0)
                return;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            double radius = Math.Min(ActualWidth, ActualHeight) / 2, angle = -Math.PI / 2;
            Point At(double a, double r) => new Point(center.X + r * Math.Cos(a), center.Y + r * Math.Sin(a));
            for (int i = 0; i < slices.Count; i++)
            {
                var point = slices[i].Point;
                point.Participation = point.Y / total;
                double sweep = point.Participation * 2 * Math.PI;
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(center, true, true);
                    context.LineTo(At(angle, radius), true, false);
                    context.ArcTo(At(angle + Math.Min(sweep, 2 * Math.PI - 1e-6), radius), new Size(radius, radius), 0, sweep > Math.PI, SweepDirection.Clockwise, true, false);
                }
                dc.DrawGeometry(slices[i].Series.Fill ?? new SolidColorBrush(ColorOf(i)), null, geometry);
                if (slices[i].Series is PieSeries pie && pie.DataLabels)
                {
                    var text = Text(pie.LabelPoint?.Invoke(point) ?? point.Y.ToString(CultureInfo.CurrentCulture), Brushes.White);
                    var at = At(angle + sweep / 2, radius / 2);
                    dc.DrawText(text, new Point(at.X - text.Width / 2, at.Y - text.Height / 2));
                }
                angle += sweep;
            }
        }
    }
}
