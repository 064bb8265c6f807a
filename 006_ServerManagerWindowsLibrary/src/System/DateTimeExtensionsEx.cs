/*
 * Extensions for a date cutoff counted back from local midnight and for adding only enabled
 * columns to a DataTableEx.
 */
using System;

namespace System
{
    public static class DateTimeExtensionsEx
    {
        public static DateTime GetMinimumTicks(this ushort maxDays)
        {
            // Returns a DateTime, not a tick count: local midnight today minus maxDays days. For
            // example, 7 at any time of day gives midnight seven days earlier.
            DateTime now = DateTime.Now;
            DateTime xDate = new DateTime(now.Year, now.Month, now.Day);
            DateTime cutoff = new DateTime(xDate.Ticks);
            TimeSpan maxTimeSpan = new TimeSpan(maxDays, 0, 0, 0);
            cutoff = cutoff.Subtract(maxTimeSpan);

            return cutoff;
        }

        public static void AddColumn(this XPlatformShared.Data.DataTableEx dt, ServerManagerLibrary.ColumnModel model)
        {
            // Disabled columns are skipped, so the Enabled value passed on is always true.
            if (model.Enabled)
            {
                dt.AddColumn(model.Key, model.Name, model.DataType, model.Enabled);
            }
        }
    }
}
