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
    /// Converts the state of a tool item into a docking window state and back.
    /// </summary>
    public sealed class ToolItemStateConverter : IValueConverter
    {
        /// <summary>
        /// Converts the source data to the data which is passed to the target.
        /// </summary>
        /// <param name="value">The source data.</param>
        /// <param name="targetType">The <see cref="Type"/> of data expected by the target dependency property.</param>
        /// <param name="parameter">An optional parameter to be used in the conversion</param>
        /// <param name="culture">The culture of the conversion</param>
        /// <returns>
        /// The value to be passed to the target dependency property.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Every state except Visible and Hidden, Floating included, is shown as a document
            // window. A value that is not a ToolItemState throws on the cast.
            switch((ToolItemState)value)
            {
                case ToolItemState.Visible: return DockingWindowState.Docked;
                case ToolItemState.Hidden: return DockingWindowState.AutoHide;
                default: return DockingWindowState.Document;
            }

        }
        /// <summary>
        /// Converts the target data to the data which is passed back to the source object.
        /// </summary>
        /// <param name="value">The target data being passed to the source.</param>
        /// <param name="targetType">The <see cref="Type"/> of data expected by the source object.</param>
        /// <param name="parameter">An optional parameter to be used in the conversion</param>
        /// <param name="culture">The culture of the conversion</param>
        /// <returns>
        /// The value to be passed to the source object.
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything other than Docked or AutoHide comes back as Floating. A tool moved into the
            // document area therefore reads back as Floating, and Floating survives a round trip
            // through Document.
            switch ((DockingWindowState)value)
            {
                case DockingWindowState.Docked: return ToolItemState.Visible;
                case DockingWindowState.AutoHide: return ToolItemState.Hidden;
                default: return ToolItemState.Floating;
            }
            
        }
    }
}
