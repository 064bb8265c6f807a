/*
 * Lists time units from milliseconds up to days, smallest first.
 */
namespace ServerManagerWindowsLibrary.LiveCharts.Helpers
{
    public enum PeriodUnits
    {
        Milliseconds,
        Seconds,
        Minutes,
        Hours,
        Days
    }
}
