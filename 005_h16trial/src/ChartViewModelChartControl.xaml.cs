using ServerManagerLibrary;
using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for ChartViewModelChartControl.xaml
    /// </summary>
    public partial class ChartViewModelChartControl : BaseUserControl
    {
        public ChartViewModelChartControl()
        {
            InitializeComponent();
            // The ScrollViewer's size, not the control's own, is what gets forwarded to the data
            // context whenever it changes.
            ScrollViewer.SizeChanged += ScrollViewer_SizeChanged;
        }

        private void ScrollViewer_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Data contexts that don't implement ISizeChanged are silently ignored.
            if (DataContext is ISizeChanged sizeChanged)
            {
                sizeChanged.SizeChanged(e.NewSize.Width, e.NewSize.Height);
            }
        }
    }
}
