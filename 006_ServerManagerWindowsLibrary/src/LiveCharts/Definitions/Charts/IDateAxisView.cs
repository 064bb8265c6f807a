using ServerManagerWindowsLibrary.LiveCharts.Helpers;
using System;

namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Charts
{
    /// <summary>
    /// Dates are plotted relative to InitialDateTime, and Period gives the unit of one axis step.
    /// </summary>
    public interface IDateAxisView : IWindowAxisView
    {
        /// <summary>
        /// Gets or sets the initial date time.
        /// </summary>
        /// <value>
        /// The initial date time.
        /// </value>
        DateTime InitialDateTime { get; set; }
        /// <summary>
        /// Gets or sets the period.
        /// </summary>
        /// <value>
        /// The period.
        /// </value>
        PeriodUnits Period { get; set; }
    }
}
