/*
 * Converts byte counts to and from unit-scaled values and formats them as readable text using
 * 1024-based units. Format and GetUnits share one ladder of ranges. Below 1024 bytes the count
 * stays in plain bytes; KB, MB and GB each have a band shown with two decimals, then a band
 * rounded up to a whole number; TB takes two decimals beyond that. ConvertToUnits applies the same
 * decimal-versus-whole split for a chosen unit, and the Format overload that takes units forces
 * the unit instead of choosing it. Numbers use the current culture's group and decimal separators.
 */
using System;

namespace XPlatformShared.Formatting
{
    public static class BinarySize
    {
        /// <summary>
        /// The decimal bands end at ten units and the whole bands at 1000 units rather than 1024,
        /// so 1023999 bytes is still counted in KB while 1024000 bytes is already shown as 0.98 MB.
        /// </summary>
        private static ulong MAX_BYTES = 1023;
        //<= MAX_BYTES = bytes
        private static ulong MIN_KB_DEC = 1024;
        //>= MIN_KB_DEC = 0.00 KB
        private static ulong MAX_KB_DEC = 10239;
        //<= MAX_KB_DEC = 0.00 KB
        private static ulong MIN_KB = 10240;
        //>= MIN_KB = 0 KB
        private static ulong MAX_KB = 1023999;
        //<= MAX_KB = 0 KB
        private static ulong MIN_MB_DEC = 1024000;
        //>= MIN_MB_DEC = 0.00 MB
        private static ulong MAX_MB_DEC = 102399999;
        //<= MAX_MB_DEC = 0.00 MB
        private static ulong MIN_MB = 102400000;
        //>= 102400000 = 0 MB
        private static ulong MAX_MB = 1023999999;
        //<= MAX_MB = 0 MB
        private static ulong MIN_GB_DEC = 1024000000;
        //>= MIN_GB_DEC = 0.00 GB
        private static ulong MAX_GB_DEC = 102399999999;
        //<= MAX_GB_DEC = 0.00 GB
        private static ulong MIN_GB = 102400000000;
        //>= MIN_GB = 0 GB
        private static ulong MAX_GB = 1023999999999;
        //<= MAX_GB = 0 GB

        private const string B = "bytes";
        /// <summary>
        /// ConvertToUnits matches only BYTES, the short names and PERCENT, while ConvertToBytes and
        /// Format with units also accept the lowercase B and the long names.
        /// </summary>
        public const string BYTES = "Bytes";

        public const string KB = "KB";
        private const string KILOBYTES = "Kilobytes";

        public const string MB = "MB";
        private const string MEGABYTES = "Megabytes";

        public const string GB = "GB";
        private const string GIGABYTES = "Gigabytes";

        public const string TB = "TB";
        private const string TERABYTES = "Terabytes";

        private const string P = "%";
        private const string PERCENT = "Percent";

        /// <summary>
        /// Multiplies by the power of 1024 for the unit, so 2 with "MB" gives 2097152; unknown
        /// units return val unchanged.
        /// </summary>
        public static ulong ConvertToBytes(
            ulong val,
            string units)
        {
            if (units == B || units == BYTES)
            {
                return val;
            }
            else if (units == KB || units == KILOBYTES)
            {
                return 1024*val;
            }
            else if (units == MB || units == MEGABYTES)
            {
                return 1024*1024*val;
            }
            else if (units == GB || units == GIGABYTES)
            {
                return 1024*1024*1024*val;
            }
            else if (units == TB || units == TERABYTES)
            {
                // Starting with 1024UL keeps the constant product in ulong, since 1024 to the
                // fourth power does not fit in int.
                return 1024UL*1024*1024*1024*val;
            }

            return val; //unknown
        }

        /// <summary>
        /// The ulong cast truncates fractions, so 1.5 KB gives 1536 and 0.0005 KB gives 0. A
        /// negative or too large result throws OverflowException, as decimal-to-ulong casts do.
        /// </summary>
        public static ulong ConvertToBytes(
            decimal val,
            string units)
        {
            if (units == B || units == BYTES)
            {
                return (ulong) val;
            }
            else if (units == KB || units == KILOBYTES)
            {
                return (ulong) (1024m * val);
            }
            else if (units == MB || units == MEGABYTES)
            {
                return (ulong) (1024m * 1024m * val);
            }
            else if (units == GB || units == GIGABYTES)
            {
                return (ulong) (1024m * 1024m * 1024m * val);
            }
            else if (units == TB || units == TERABYTES)
            {
                return (ulong)(1024m * 1024m * 1024m * 1024m * val);
            }

            return (ulong) val; //unknown
        }

        /// <summary>
        /// Returns the count expressed in the given unit. Below the unit's decimal band it is the
        /// exact fraction (512 bytes is 0.5 KB), inside the band it is rounded to two decimals, and
        /// above it is the whole number rounded up (10241 bytes is 11 KB).
        /// </summary>
        public static double ConvertToUnits(
            ulong bytes,
            string units)
        {
            try
            {
                if (units == BYTES)
                {
                    return bytes;
                }
                else if (units == KB)
                {
                    if (bytes < MIN_KB_DEC)
                    {
                        return bytes / 1024.0;
                    }
                    else if (bytes >= MIN_KB_DEC && bytes <= MAX_KB_DEC)
                    {
                        // Rounds by formatting with "n2" and parsing the text back; if that parse
                        // throws, the catch returns the raw byte count.
                        return Convert.ToDouble(string.Format("{0:n2}", bytes / 1024.0));
                    }
                    else
                    {
                        long remain;
                        long answer = Math.DivRem((long)bytes, (long)1024, out remain);
                        if (remain > 0)
                        {
                            answer++;
                        }
                        return answer;
                    }
                }
                else if (units == MB)
                {
                    if (bytes < MIN_MB_DEC)
                    {
                        return bytes / 1024.0 / 1024.0;
                    }
                    else if (bytes >= MIN_MB_DEC && bytes <= MAX_MB_DEC)
                    {
                        return Convert.ToDouble(string.Format("{0:n2}", bytes / 1024.0 /1024.0));
                    }
                    else
                    {
                        long remain;
                        long answer = Math.DivRem((long)bytes, 1024 * 1024, out remain);
                        if (remain > 0)
                        {
                            answer++;
                        }
                        return answer;
                    }
                }
                else if (units == GB)
                {
                    if (bytes < MIN_GB_DEC)
                    {
                        return bytes / 1024.0 /1024.0/1024.0;
                    }
                    else if (bytes >= MIN_GB_DEC && bytes <= MAX_GB_DEC)
                    {
                        return Convert.ToDouble(string.Format("{0:n2}", bytes / 1024.0 /1024.0 /1024.0));
                    }
                    else
                    {
                        long remain;
                        long answer = Math.DivRem((long)bytes, 1024 * 1024 * 1024, out remain);
                        if (remain > 0)
                        {
                            answer++;
                        }
                        return answer;
                    }
                }
                else if (units == TB)
                {
                    // TB is always rounded to two decimals, with no whole-number band.
                    return Convert.ToDouble(string.Format("{0:n2}", bytes / 1024.0 / 1024.0 / 1024.0 / 1024.0));
                }
                else if (units == PERCENT)
                {
                    return bytes;
                }

                return bytes; //unknown
            }
            catch (Exception)
            {
                return bytes;
            }
        }

        /// <summary>
        /// A missing value gives null rather than text.
        /// </summary>
        public static string Format(
            ulong? bytes)
        {
            if (!bytes.HasValue)
            {
                return null;
            }
            return Format(bytes.Value);
        }
        /// <summary>
        /// Picks the unit from the size: 500 gives "500 Bytes", 1536 gives "1.50 KB", 10241 gives
        /// "11 KB" (rounded up) and 1023999 gives "1,000 KB", with culture-specific separators.
        /// </summary>
        public static string Format(
            ulong bytes)
        {
            try
            {
                string retVal;
                if (bytes == 0)
                {
                    // Zero is shown as "0 KB" rather than in bytes, and GetUnits returns KB for
                    // zero to match.
                    retVal = string.Format("0 KB");
                }
                else if (bytes <= MAX_BYTES)
                {
                    retVal = string.Format("{0:n0} {1}", bytes, BYTES);
                }
                else if (bytes >= MIN_KB_DEC && bytes <= MAX_KB_DEC)
                {
                    retVal = string.Format("{0:n2} {1}", bytes / 1024.0, KB);
                }
                else if (bytes >= MIN_KB && bytes <= MAX_KB)
                {
                    long remain;
                    // Ceiling division: any remainder raises the quotient by one, so 10240 is 10
                    // KB but 10241 is 11 KB.
                    long answer = Math.DivRem((long)bytes, 1024, out remain);
                    if (remain > 0)
                    {
                        answer++;
                    }
                    retVal = string.Format("{0:n0} {1}", answer, KB);
                }
                else if (bytes >= MIN_MB_DEC && bytes <= MAX_MB_DEC)
                {
                    retVal = string.Format("{0:n2} {1}", bytes / 1024.0 / 1024.0, MB);
                }
                else if (bytes >= MIN_MB && bytes <= MAX_MB)
                {
                    long remain;
                    long answer = Math.DivRem((long)bytes, 1024 * 1024, out remain);
                    if (remain > 0)
                    {
                        answer++;
                    }
                    retVal = string.Format("{0:n0} {1}", answer, MB);
                }
                else if (bytes >= MIN_GB_DEC && bytes <= MAX_GB_DEC)
                {
                    retVal = string.Format("{0:n2} {1}", bytes / 1024.0 / 1024.0 / 1024.0, GB);
                }
                else if (bytes >= MIN_GB && bytes <= MAX_GB)
                {
                    long remain;
                    long answer = Math.DivRem((long)bytes, 1024 * 1024 * 1024, out remain);
                    if (remain > 0)
                    {
                        answer++;
                    }
                    retVal = string.Format("{0:n0} {1}", answer, GB);
                }
                else
                {
                    // Everything from 1024000000000 bytes upward is shown in TB with two decimals.
                    retVal = string.Format("{0:n2} {1}", bytes / 1024.0 / 1024.0 / 1024.0 / 1024.0, TB);
                }
                return retVal;
            }
            catch (Exception)
            {
                // If formatting throws, the size falls back to plain bytes.
                return string.Format("{0:n0} {1}", bytes, BYTES);
            }
        }

        /// <summary>
        /// The cast to ulong happens before the multiply, so even uint.MaxValue kilobytes does not
        /// overflow; 10 gives "10 KB".
        /// </summary>
        public static string FormatKiloBytes(uint kilobytes)
        {
            return Format((ulong)kilobytes * 1024);

        }
        /// <summary>
        /// Forces the given unit. KB, MB and GB use two decimals inside their decimal band and a
        /// whole number rounded up outside it, so 500 bytes in KB gives "1 KB" and 0 gives "0 KB".
        /// TB always uses two decimals, a percent unit appends "%" to the raw number, and unknown
        /// units fall back to plain bytes.
        /// </summary>
        public static string Format(
           ulong bytes,
           string units)
        {
            try
            {
                if (units == B || units == BYTES)
                {
                    return string.Format("{0:n0} {1}", bytes, BYTES);
                }
                else if (units == KB || units == KILOBYTES)
                {
                    if (bytes >= MIN_KB_DEC && bytes <= MAX_KB_DEC)
                    {
                        return string.Format("{0:n2} {1}", bytes/1024.0, KB);
                    }
                    else
                    {
                        long remain;
                        long answer = Math.DivRem((long) bytes, 1024, out remain);
                        if (remain > 0)
                        {
                            answer++;
                        }
                        return string.Format("{0:n0} {1}", answer, KB);

                    }
                }
                else if (units == MB || units == MEGABYTES)
                {
                    if (bytes >= MIN_MB_DEC && bytes <= MAX_MB_DEC)
                    {
                        return string.Format("{0:n2} {1}", bytes / 1024.0 / 1024.0, MB);
                    }
                    else
                    {
                        long remain;
                        long answer = Math.DivRem((long) bytes, 1024*1024, out remain);
                        if (remain > 0)
                        {
                            answer++;
                        }
                        return string.Format("{0:n0} {1}", answer, MB);

                    }
                }
                else if (units == GB || units == GIGABYTES)
                {
                    if (bytes >= MIN_GB_DEC && bytes <= MAX_GB_DEC)
                    {
                        return string.Format("{0:n2} {1}", bytes / 1024.0 / 1024.0/1024.0, GB);
                    }
                    else
                    {
                        long remain;
                        long answer = Math.DivRem((long)bytes, 1024 * 1024*1024, out remain);
                        if (remain > 0)
                        {
                            answer++;
                        }
                        return string.Format("{0:n0} {1}", answer, GB);

                    }
                }
                else if (units == TB || units == TERABYTES)
                {
                    return string.Format("{0:n2} {1}", bytes / 1024.0 / 1024.0 / 1024.0/1024.0, TB);
                }
                else if (units == P || units == PERCENT)
                {
                    // No separators are added here, so 75 gives "75%".
                    return bytes + "%";
                }

                return string.Format("{0:n0} {1}", bytes, BYTES);
            }
            catch (Exception)
            {
                return string.Format("{0:n0} {1}", bytes, BYTES);
            }
        }

        public static string FormatBytes(ulong bytes)
        {
            return string.Format("{0:n0} {1}", bytes, BYTES);
        }

        /// <summary>
        /// Returns the unit that Format(ulong) would show for val, so the two must keep the same
        /// ranges; 1023999 gives KB and 1024000 gives MB.
        /// </summary>
        public static string GetUnits(
            ulong val)
        {
            try
            {
                if (val == 0)
                {
                    return KB;
                }
                else if (val <= MAX_BYTES)
                {
                    return BYTES;
                }
                else if (val >= MIN_KB_DEC && val <= MAX_KB_DEC)
                {
                    return KB;
                }
                else if (val >= MIN_KB && val <= MAX_KB)
                {
                    return KB;
                }
                else if (val >= MIN_MB_DEC && val <= MAX_MB_DEC)
                {
                    return MB;
                }
                else if (val >= MIN_MB && val <= MAX_MB)
                {
                    return MB;
                }
                else if (val >= MIN_GB_DEC && val <= MAX_GB_DEC)
                {
                    return GB;
                }
                else if (val >= MIN_GB && val <= MAX_GB)
                {
                    return GB;
                }
                else
                {
                    return TB;
                }
            }
            catch (Exception)
            {
                return BYTES;
            }
        }

        /// <summary>
        /// Maps a short unit name to its long form: the lowercase "bytes" maps to "Bytes", and
        /// anything else, including "Bytes" and "%", is returned as given.
        /// </summary>
        public static string GetUnitsDescription(string units)
        { 
            if (units == TB)
            {
                return TERABYTES;
            }
            else if (units == GB)
            {
                return GIGABYTES;
            }
            else if (units == MB)
            {
                return MEGABYTES;
            }
            else if (units == KB)
            {
                return KILOBYTES;
            }
            else if (units == B)
            {
                return BYTES;
            }
            else
            {
                return units;
            }
        }
    }
}
