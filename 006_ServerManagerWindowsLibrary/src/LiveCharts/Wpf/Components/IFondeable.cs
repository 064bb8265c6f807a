/*
 * Exposes a read-only WPF Brush used as the point foreground.
 */
using System.Windows.Media;

namespace ServerManagerWindowsLibrary.LiveCharts.Wpf.Components
{
    public interface IFondeable
    {
        Brush PointForeground { get; }
    }
}
