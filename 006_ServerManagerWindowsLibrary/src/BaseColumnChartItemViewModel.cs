using System.ComponentModel;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// One bar of a row chart in a report: a value against a maximum, drawn in Color up to
    /// Percent, in ColorLight for the rest, and whole in ColorTrigger once the value passes the
    /// maximum. Colours are any text the WPF colour converter reads ("#FF3C8DBC", "Red").
    /// </summary>
    public class BaseColumnChartItemViewModel : INotifyPropertyChanged
    {
        private long value;
        private long max;

        public BaseColumnChartItemViewModel(long value, long max)
        {
            this.value = value;
            this.max = max;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public long Value
        {
            get { return value; }
            set { this.value = value; OnPropertyChanged(nameof(Value)); OnPropertyChanged(nameof(Percent)); }
        }

        public long Max
        {
            get { return max; }
            set { max = value; OnPropertyChanged(nameof(Max)); OnPropertyChanged(nameof(Percent)); }
        }

        /// <summary>
        /// Value as a fraction of Max (0.5 for half); 0 while Max is 0.
        /// </summary>
        public double Percent => max == 0 ? 0 : (double)value / max;

        public string Color { get; set; } = "#FF3C8DBC";
        public string ColorLight { get; set; } = "#FFD2E3EF";
        public string ColorTrigger { get; set; } = "#FFDD4B39";

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
