using System;
using System.Data;
using System.Globalization;

namespace XPlatformWindowsShared.Data
{
    /// <summary>
    /// Reading values of query result rows whatever the database returned them as (NULL gives
    /// the default value). Dates stored as integers are ticks.
    /// </summary>
    public static class DBBase
    {
        public static string GetString(DataRow dr, int index)
        {
            object value = dr[index];
            return value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static ulong GetUInt64(DataRow dr, int index)
        {
            object value = dr[index];
            return value is DBNull ? 0 : Convert.ToUInt64(value, CultureInfo.InvariantCulture);
        }

        public static DateTime GetDateTime(DataRow dr, int index)
        {
            object value = dr[index];
            switch (value)
            {
                case DBNull _: return default(DateTime);
                case DateTime dt: return dt;
                case string s: return DateTime.Parse(s, CultureInfo.InvariantCulture);
                default: return new DateTime(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
        }
    }
}
