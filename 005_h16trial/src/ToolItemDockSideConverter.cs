using System;
using System.Windows;
using System.Windows.Data;
using ActiproSoftware.Windows;
using ActiproSoftware.Windows.Controls;
using ActiproSoftware.Windows.Controls.Docking;
using Microsoft.Win32;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Converts the side that a tool item is docked to into a docking side and back.
    /// </summary>
    public sealed class ToolItemDockSideConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The names do not line up: RightTop maps to Top and LeftBottom to Right. Any other
            // value, Default included, becomes Bottom. A value that is not a ToolItemDockSide
            // throws on the cast.
            switch((ToolItemDockSide)value)
            {
                case ToolItemDockSide.LeftTop: return Side.Left;
                case ToolItemDockSide.RightTop: return Side.Top;
                case ToolItemDockSide.LeftBottom: return Side.Right;
                default: return Side.Bottom;
            }

        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Bottom and any unlisted side come back as Default, so Default survives a round trip
            // through Bottom.
            switch ((Side)value)
            {
                case Side.Left: return ToolItemDockSide.LeftTop;
                case Side.Top: return ToolItemDockSide.RightTop;
                case Side.Right: return ToolItemDockSide.LeftBottom;
                default: return ToolItemDockSide.Default;
            }
            
        }
    }
}
