using ServerManagerWindowsLibrary.LiveCharts;

namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// Represents Financial point
    /// </summary>
    /// <param name="current">Current point</param>
    /// <param name="prior">Last point</param>
    /// <returns>Status of current point, true if price increments, false if not.</returns>
    public delegate bool FinancialDelegate(ChartPoint current, ChartPoint prior);
}
