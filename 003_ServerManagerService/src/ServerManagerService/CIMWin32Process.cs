using System;
using System.Globalization;
using XPlatformShared.Formatting;

namespace ServerManagerService
{
    /// <summary>
    /// Shows a value of a process's resources (a CIM Win32_Process property) the way its name
    /// says it is measured: sizes and memory in bytes, times in 100-nanosecond ticks, percents.
    /// </summary>
    public static class CIMWin32Process
    {
        public static string Format(string name, double value)
        {
            if (name.EndsWith("Size", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("Memory", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("Bytes", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("Usage", StringComparison.OrdinalIgnoreCase))
            {
                return BinarySize.Format((ulong)Math.Max(0, value));
            }
            if (name.EndsWith("Time", StringComparison.OrdinalIgnoreCase))
            {
                return TimeSpan.FromTicks((long)value).ToString();
            }
            if (name.IndexOf("Percent", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return value.ToString("0.##", CultureInfo.InvariantCulture) + "%";
            }
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
