using System;
using System.ComponentModel;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A list of log entries whose selected entry's message can be shown under its row
    /// (BaseMessagePreviewDataGrid): whether the preview is offered and on, and the grid's callback
    /// that selects the top or bottom row.
    /// </summary>
    public interface ISelectedItemMessageViewModel : INotifyPropertyChanged
    {
        /// <summary>Set by the grid: selects the top or bottom row, and gives the grid the focus if asked.</summary>
        Action<SelectPosition, bool> SetFocus { get; set; }

        bool IsMessagePreviewSupported { get; }

        /// <summary>True when the view model chose the preview itself; the grid then leaves it as it is.</summary>
        bool IsMessagePreviewOverridden { get; }

        bool IsMessagePreviewEnabled { get; set; }
    }
}
