/*
 * Extension methods on lists that reduce a list of values to one shared value, compare lists and
 * render them as text. The typed GetXxx reducers return the common value when every element has
 * the expected type and all are equal. They return null when the list is empty, an element is of
 * another type or null, or two values differ; for [3, 3, 3] GetInt32 gives 3 and for [3, 4] it
 * gives null. GetBool and GetEnum follow their own rules.
 */
using System.Linq;
using XPlatformShared.Formatting;

namespace System.Collections.Generic
{
    public static class ListExtensions
    {
        /// <summary>
        /// Returns false for a null or empty list and as soon as an element is not a bool, a null
        /// element included. Otherwise it returns true when all elements are true, false when all
        /// are false, and null once both have been seen; for [true, false, true] the loop stops at
        /// the second element with null.
        /// </summary>
        public static bool? GetBool<T>(this List<T> values)
        {
            if (values == null || values.Count == 0)
                return false;

            var hasFalse = false;
            var hasTrue = false;
            bool? answer = true;

            foreach (var value in values)
            {
                if(!(value is bool?))
                {
                    return false;
                }
                var b = (bool?)(object?)value;
                if (b == true)
                {
                    hasTrue = true;
                    answer = true;
                }
                else
                {
                    hasFalse = true;
                    answer = false;
                }

                if(hasTrue && hasFalse)
                {
                    answer = null;
                    break;
                }
            }

            return answer;
        }
        public static byte? GetByte<T>(this List<T> values)
        {
            byte? answer = null;
            foreach (var value in values)
            {
                if (!(value is byte?))
                {
                    return null;
                }
                var b = (byte?)(object?)value;
                if(answer == null)
                {
                    answer = b;
                }
                else if(answer != b)
                {
                    return null;
                }
            }
            return answer;
        }

        public static ushort? GetUInt16<T>(this List<T> values)
        {
            ushort? answer = null;
            foreach (var value in values)
            {
                if (!(value is ushort?))
                {
                    return null;
                }
                var b = (ushort?)(object?)value;
                if (answer == null)
                {
                    answer = b;
                }
                else if (answer != b)
                {
                    return null;
                }
            }
            return answer;
        }

        public static Int32? GetInt32<T>(this List<T> values)
        {
            Int32? answer = null;
            foreach (var value in values)
            {
                if (!(value is Int32?))
                {
                    return null;
                }
                var b = (Int32?)(object?)value;
                if (answer == null)
                {
                    answer = b;
                }
                else if (answer != b)
                {
                    return null;
                }
            }
            return answer;
        }
        public static UInt32? GetUInt32<T>(this List<T> values)
        {
            UInt32? answer = null;
            foreach (var value in values)
            {
                if (!(value is UInt32?))
                {
                    return null;
                }
                var b = (UInt32?)(object?)value;
                if (answer == null)
                {
                    answer = b;
                }
                else if (answer != b)
                {
                    return null;
                }
            }
            return answer;
        }
        public static Int64? GetInt64<T>(this List<T> values)
        {
            Int64? answer = null;
            foreach (var value in values)
            {
                if (!(value is Int64?))
                {
                    return null;
                }
                var b = (Int64?)(object?)value;
                if (answer == null)
                {
                    answer = b;
                }
                else if (answer != b)
                {
                    return null;
                }
            }
            return answer;
        }
        public static UInt64? GetUInt64<T>(this List<T> values)
        {
            UInt64? answer = null;
            foreach (var value in values)
            {
                if (!(value is UInt64?))
                {
                    return null;
                }
                var b = (UInt64?)(object?)value;
                if (answer == null)
                {
                    answer = b;
                }
                else if (answer != b)
                {
                    return null;
                }
            }
            return answer;
        }
        public static Decimal? GetDecimal<T>(this List<T> values)
        {
            Decimal? answer = null;
            foreach (var value in values)
            {
                if (!(value is Decimal?))
                {
                    return null;
                }
                var b = (Decimal?)(object?)value;
                if (answer == null)
                {
                    answer = b;
                }
                else if (answer != b)
                {
                    return null;
                }
            }
            return answer;
        }
        /// <summary>
        /// Uses != on float, so a list holding NaN twice returns null, while 0.0 and -0.0 count as
        /// equal.
        /// </summary>
        public static Single? GetFloat<T>(this List<T> values)
        {
            Single? answer = null;
            foreach (var value in values)
            {
                if (!(value is Single?))
                {
                    return null;
                }
                var b = (Single?)(object?)value;
                if (answer == null)
                {
                    answer = b;
                }
                else if (answer != b)
                {
                    return null;
                }
            }
            return answer;
        }

        /// <summary>
        /// Unboxes every element straight to byte with no type check, so an element that cannot be
        /// unboxed as a byte throws rather than returning null. The common value comes back widened
        /// to Int32, and an empty list gives null.
        /// </summary>
        public static Int32? GetEnum<T>(this List<T> values) 
        {
            Int32? answer = null;
            foreach (var value in values)
            {
                var e = (byte)(object)value!;

                if (answer == null)
                {
                    answer = e;
                }
                else if ((Int32)answer != e)
                {
                    return null;
                }
            }
            return answer;
        }

        /// <summary>
        /// Compares with string ==, which is ordinal and case-sensitive, so ["A", "a"] gives null.
        /// </summary>
        public static string? GetString<T>(this List<T> values)
        {
            string? answer = null;
            foreach (var value in values)
            {
                if (!(value is string))
                {
                    return null;
                }

                var s = (string?)(object?)value;
                if (answer == null)
                {
                    answer = s;
                }
                else if (answer != s)
                {
                    return null;
                }
            }
            return answer;
        }
        /// <summary>
        /// Collects the distinct ToString texts, sorts them with the default string comparer and
        /// joins them with ", "; for [b, a, b] the result is "a, b", and an empty list gives an
        /// empty string.
        /// </summary>
        public static string ToString<T>(this List<T> values)
        {
            var hashSet = new HashSet<string>();
            foreach (var value in values)
            {
                var s = value.ToString();
                if (!hashSet.Contains(s!))
                    hashSet.Add(s!);
            }
            var l = new List<string>(hashSet);
            l.Sort();
            return string.Join(", ", l);
        }

        public static TimeSpan? GetTimeSpan<T>(this List<T> values)
        {
            TimeSpan? answer = null;
            foreach (var value in values)
            {
                if (!(value is TimeSpan?))
                {
                    return null;
                }
                var b = (TimeSpan?)(object?)value;
                if (answer == null)
                {
                    answer = b;
                }
                else if (answer != b)
                {
                    return null;
                }
            }
            return answer;
        }

        /// <summary>
        /// Builds a headerless two-column table from the first two entries of each array; any
        /// further entries are ignored.
        /// </summary>
        public static string ToAscii(this List<string[]> list)
        {
            var at = new AsciiTable
            {
                ShowHeader = false,
            };
            at.AddColumn(string.Empty);
            at.AddColumn(string.Empty);

            foreach (var value in list)
                at.AddRow(value[0], value[1]);

            return at.Generate();
        }


        /// <summary>
        /// Order matters: elements are compared position by position with ordinal string equality.
        /// </summary>
        public static bool EqualsEx(this List<string> value1, List<string> value2)
        {
            if (value1.Count != value2.Count)
                return false;

            for (int i = 0; i < value1.Count; i++)
            {
                if (value1[i] != value2[i])
                    return false;
            }

            return true;
        }


        public static string ToRow(this List<string> list)
        {
            return string.Join(", ", list);
        }

        /// <summary>
        /// Also positional, so the same elements in a different order are not equivalent; each
        /// comparison uses the left element's Equals.
        /// </summary>
        public static bool IsEquivalent<T>(this List<T> list1, List<T> list2)
        {
            if (list1.Count != list2.Count)
                return false;

            for (int i = 0; i < list1.Count; i++)
            {
                if (!list1[i]!.Equals(list2[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Casts every element to T and builds the list at once; an element that cannot be cast
        /// throws InvalidCastException during ToList.
        /// </summary>
        public static List<T> ConvertToList<T>(this System.Collections.IEnumerable items)
        {
            return items.Cast<T>().ToList();
        }
    }
}
