/*
 * Extension methods that turn string-keyed dictionaries into text (command-line pairs, ASCII
 * tables, CSV lines, delimited strings) and move them to and from a binary stream, plus helpers
 * for copying, merging and comparing dictionaries. The ASCII table methods build a two-column
 * key/value table and send rows through the private AddRow overloads, which expand long
 * comma-separated values into a nested four-column table. Each SerializeOut writes an Int32 count
 * followed by per-entry records that the matching SerializeIn reads back in the same order, so
 * each pair must change together. On read, a key seen twice keeps its first value.
 */
using System.Collections.Concurrent;

using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using XPlatformShared.Formatting;

namespace System.Collections.Generic
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Joins non-null entries as key=value pairs separated by single spaces, in dictionary
        /// enumeration order, with no quoting or escaping; for {a:1, b:null, c:x} the result is
        /// "a=1 c=x", and an empty or all-null dictionary gives an empty string.
        /// </summary>
        public static string ToCommandLine(this Dictionary<string, object> dictionary)
        {
            var s = new StringBuilder();

            foreach (var kvp in dictionary)
            {
                if (kvp.Value == null)
                    continue;

                // The space is added only once something has been written, so skipped null entries
                // never leave a leading or doubled space.
                if (s.Length > 0)
                    s.Append(" ");

                s.Append($"{kvp.Key}={kvp.Value}");
            }

            return s.ToString();
        }

        /// <summary>
        /// Builds a two-column table with one row per entry, each passed through AddRow so long
        /// comma lists become nested tables; a call with no second argument resolves here rather
        /// than to the overload with the optional dictionaryEx.
        /// </summary>
        public static string ToAscii(this Dictionary<string, string> dictionary)
        {
            var at = new AsciiTable();
            at.AddColumn();
            at.AddColumn();

            // Matches the literal two-character separator comma-space; AddRow counts these matches
            // to decide whether a value is a long list.
            var regEx = new Regex(", ");
            foreach (var kvp in dictionary)
                AddRow(at, kvp, regEx);

            return at.Generate();
        }

        /// <summary>
        /// Same as the string overload, with AddRow's object overload turning values into text.
        /// </summary>
        public static string ToAscii(this Dictionary<string, object> dictionary)
        {
            var at = new AsciiTable();
            at.AddColumn();
            at.AddColumn();

            var regEx = new Regex(", ");
            foreach (var kvp in dictionary)
                AddRow(at, kvp, regEx);

            return at.Generate();
        }


        /// <summary>
        /// Writes the table from the two-argument ToAscii and ends it with a line break.
        /// </summary>
        public static void ToAscii(this Dictionary<string, string> dictionary,
                                StreamWriter sw,
                                Dictionary<string, string>? dictionaryEx = null
        ) { sw.WriteLine(dictionary.ToAscii(dictionaryEx)); }

        public static void ToAscii(this Dictionary<string, object> dictionary,
                                   StreamWriter sw, 
                                   Dictionary<string, object>? dictionaryEx = null)
        {
            sw.WriteLine(dictionary.ToAscii(dictionaryEx));
        }

        /// <summary>
        /// Rows from dictionaryEx come first and get the nested-list layout from AddRow; rows from
        /// dictionary follow as plain key/value pairs with no splitting.
        /// </summary>
        public static string ToAscii(
            this Dictionary<string, string> dictionary,
            Dictionary<string, string>? dictionaryEx = null
            )
        {
            var at = new AsciiTable();
            at.AddColumn();
            at.AddColumn();

            if (dictionaryEx != null)
            {
                var regEx = new Regex(", ");
                foreach (var kvp in dictionaryEx)
                {
                    AddRow(at, kvp, regEx);
                }
            }

            foreach (var kvp in dictionary)
                at.AddRow(kvp.Key, kvp.Value);

            return at.Generate();
        }

        /// <summary>
        /// Same ordering as the string overload; values of the main dictionary are written through
        /// ToString, and a null value gives a null cell.
        /// </summary>
        public static string ToAscii(
            this Dictionary<string, object> dictionary,
            Dictionary<string, object>? dictionaryEx = null
            )
        {
            var at = new AsciiTable();
            at.AddColumn();
            at.AddColumn();

            if(dictionaryEx != null)
            {
                var regEx = new Regex(", ");
                foreach (var kvp in dictionaryEx)
                {
                    AddRow(at, kvp, regEx);
                }
            }

            foreach (var kvp in dictionary)
                at.AddRow(kvp.Key, kvp.Value?.ToString());

            return at.Generate();
        }

        /// <summary>
        /// Counts comma-space separators in the value; with more than four, the value is split on
        /// commas, each piece trimmed, and the pieces laid out four per row in a nested table that
        /// becomes the value cell. For "a, b, c, d, e, f" there are five matches and six pieces,
        /// giving rows [a, b, c, d] and [e, f]. A null value or one with four or fewer separators
        /// goes in unchanged.
        /// </summary>
        static private void AddRow(AsciiTable asciiTable, KeyValuePair<string, string> kvp, Regex regEx)
        {
            var rows = kvp.Value == null ? 0 : regEx.Matches(kvp.Value).Count;
            if (rows > 4)
            {
                // The split is on a bare comma, so commas with no following space also start new
                // pieces, and the piece count can exceed the match count.
                var split = kvp.Value.Split(',');
                if (split != null && split.Length > 4)
                {
                    var at = new AsciiTable();
                    at.AddColumn();
                    at.AddColumn();
                    at.AddColumn();
                    at.AddColumn();
                    var l = new List<string>();

                    for (int i = 0; i < split.Length; i++)
                    {
                        var s = split[i].Trim();
                        l.Add(s);

                        // i % 4 == 3 marks the fourth piece of a row, so a row is flushed after
                        // indexes 3, 7, 11 and so on.
                        if (i % 4 == 3)
                        {
                            at.AddRow(l.ToArray());
                            l.Clear();
                        }
                    }
                    // Flushes a final row of fewer than four pieces, which carries fewer cells
                    // than the nested table has columns.
                    if(l.Count > 0)
                    {
                        at.AddRow(l.ToArray());
                        l.Clear();
                    }
                    asciiTable.AddRow(kvp.Key, at.Generate());
                    return;
                }
            }
            asciiTable.AddRow(kvp.Key, kvp.Value);
        }


        /// <summary>
        /// Same layout as the string overload, working on the value's ToString text, which is
        /// produced once for the match count and again for the split.
        /// </summary>
        static private void AddRow(AsciiTable asciiTable, KeyValuePair<string, object> kvp, Regex regEx)
        {
            var rows = kvp.Value == null ? 0 : regEx.Matches(kvp.Value.ToString()).Count;
            if (rows > 4)
            {
                var split = kvp.Value.ToString().Split(',');
                if (split != null && split.Length > 4)
                {
                    var at = new AsciiTable();
                    at.AddColumn();
                    at.AddColumn();
                    at.AddColumn();
                    at.AddColumn();
                    var l = new List<string>();

                    for (int i = 0; i < split.Length; i++)
                    {
                        var s = split[i].Trim();
                        l.Add(s);

                        if (i % 4 == 3)
                        {
                            at.AddRow(l.ToArray());
                            l.Clear();
                        }
                    }
                    if (l.Count > 0)
                    {
                        at.AddRow(l.ToArray());
                        l.Clear();
                    }
                    asciiTable.AddRow(kvp.Key, at.Generate());
                    return;
                }
            }
            asciiTable.AddRow(kvp.Key, kvp.Value?.ToString());
        }

        /// <summary>
        /// Writes one line per entry: the key and the value, each passed through the string ToCsv
        /// formatter, joined by a comma, with dictionaryEx entries first. A null value leaves the
        /// line ending in a bare comma, because the null-conditional result concatenates as empty.
        /// </summary>
        public static void ToCsv(this Dictionary<string, string> dictionary, StreamWriter sw,
                                    Dictionary<string, string>? dictionaryEx = null)
        {
            if (dictionaryEx != null)
            {
                foreach (var kvp in dictionaryEx)
                    sw.WriteLine(kvp.Key.ToCsv() + "," + kvp.Value?.ToCsv());
            }

            foreach (var kvp in dictionary)
                sw.WriteLine(kvp.Key.ToCsv() + "," + kvp.Value?.ToCsv());
        }

        /// <summary>
        /// Values are formatted from their ToString text; a null value yields "key," as in the
        /// string overload.
        /// </summary>
        public static void ToCsv(this Dictionary<string, object> dictionary, StreamWriter sw, 
                                    Dictionary<string, object>? dictionaryEx = null)
        {
            if (dictionaryEx != null)
            {
                foreach (var kvp in dictionaryEx)
                    sw.WriteLine(kvp.Key.ToCsv() + "," + kvp.Value?.ToString().ToCsv());
            }

            foreach (var kvp in dictionary)
                sw.WriteLine(kvp.Key.ToCsv() + "," + kvp.Value?.ToString().ToCsv());
        }

        /// <summary>
        /// Puts all entries on one line as "key: value", separated by two spaces.
        /// </summary>
        public static string ToLine(this Dictionary<string, object> dictionary)
        {
            return dictionary.ToString("  ");
        }

        /// <summary>
        /// Passes the exact delimiter "\r\n", which the object-valued ToString treats specially by
        /// indenting each entry four spaces.
        /// </summary>
        public static string ToMultiLine(this Dictionary<string, object> dictionary)
        {
            return dictionary.ToString("\r\n");
        }

        /// <summary>
        /// Resolves to the string-valued ToString, which has no special case, so these lines are
        /// not indented, unlike the object-valued overload.
        /// </summary>
        public static string ToMultiLine(this Dictionary<string, string> dictionary)
        {
            return dictionary.ToString("\r\n");
        }

        /// <summary>
        /// Formats entries as "key: value" joined by delimiter, with no trailing delimiter; an
        /// empty dictionary gives an empty string, and null values render as empty text through
        /// interpolation.
        /// </summary>
        public static string ToString(this Dictionary<string, object> dictionary, string delimiter)
        {
            var s = new StringBuilder();

            // Only the exact string "\r\n" triggers the four-space indent; "\n" or any other
            // delimiter takes the plain branch.
            if (delimiter == "\r\n")
            {
                foreach (var kvp in dictionary)
                {
                    // An empty builder marks the first entry, which gets no leading delimiter.
                    if (s.Length == 0)
                        s.Append($"    {kvp.Key}: {kvp.Value}");
                    else
                        s.Append($"{delimiter}    {kvp.Key}: {kvp.Value}");
                }
            }
            else
            {
                foreach (var kvp in dictionary)
                {
                    if (s.Length == 0)
                        s.Append($"{kvp.Key}: {kvp.Value}");
                    else
                        s.Append($"{delimiter}{kvp.Key}: {kvp.Value}");
                }
            }

            return s.ToString();
        }

        public static string ToString(this Dictionary<string, string> dictionary, string delimiter)
        {
            var s = new StringBuilder();

            foreach (var kvp in dictionary)
            {
                if (s.Length == 0)
                    s.Append(kvp.Key + ": " + kvp.Value);
                else
                    s.Append(delimiter + kvp.Key + ": " + kvp.Value);
            }

            return s.ToString();
        }

        /// <summary>
        /// Produces a single line in which the first pair is "key, value" and each later pair is
        /// prefixed with a space and then a comma, so two entries come out as "k1, v1 ,k2, v2" with
        /// each part CSV-formatted.
        /// </summary>
        public static string ToCsv(this Dictionary<string, object> dictionary)
        {
            var s = new StringBuilder();

            foreach (var kvp in dictionary)
            {
                if(s.Length == 0)
                    s.Append($"{kvp.Key.ToCsv()}, {kvp.Value?.ToString().ToCsv()}");
                else
                    s.Append($" ,{kvp.Key.ToCsv()}, {kvp.Value?.ToString().ToCsv()}");
            }

            return s.ToString();
        }

        /// <summary>
        /// Reads an Int32 count, then for each entry a key string, a one-byte DataTypes tag and the
        /// matching payload. A NULL tag, as written by SerializeOut for unsupported values, reads
        /// no payload and stores null. The dictionary is not cleared first, so existing entries
        /// stay.
        /// </summary>
        public static void SerializeIn(this Dictionary<string, object> dictionary, 
                                       System.IO.BinaryReader br)
        {
            var count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var key = br.ReadString();
                object? obj = null;
                var type = (XPlatformShared.Protocols.DataTypes)br.ReadByte();
                switch (type)
                {
                    case XPlatformShared.Protocols.DataTypes.INT:
                        obj = br.ReadInt32();
                        break;
                    case XPlatformShared.Protocols.DataTypes.UINT:
                        obj = br.ReadUInt32();
                        break;
                    case XPlatformShared.Protocols.DataTypes.DATETIME:
                        obj = br.ReadDateTime();
                        break;
                    case XPlatformShared.Protocols.DataTypes.STRING:
                        obj = br.ReadString();
                        break;
                    case XPlatformShared.Protocols.DataTypes.INT16:
                        break;
                    case XPlatformShared.Protocols.DataTypes.UINT16:
                        break;
                    default:
                        break;
                }
                // The payload has already been consumed at this point, so skipping a duplicate key
                // still leaves the reader at the next entry.
                if(!dictionary.ContainsKey(key))
                    dictionary.Add(key, obj);
            }
        }

        /// <summary>
        /// A null dictionary writes a count of zero, so the reader sees no entries. Only int, uint,
        /// DateTime and string values carry data; anything else, null included, is written as the
        /// NULL tag alone and comes back as null, so a long or bool value does not survive the
        /// round trip.
        /// </summary>
        public static void SerializeOut(this Dictionary<string, object>? dictionary, 
            System.IO.BinaryWriter bw)
        {
            if (dictionary == null)
            {
                bw.Write(0);
                return;
            }

            bw.Write(dictionary.Count);
            foreach (var kvp in dictionary)
            {
                bw.WriteString(kvp.Key);
                switch (kvp.Value)
                {
                    case int i32:
                        bw.Write((byte)XPlatformShared.Protocols.DataTypes.INT);
                        bw.Write(i32);
                        break;
                    case uint u32:
                        bw.Write((byte)XPlatformShared.Protocols.DataTypes.UINT);
                        bw.Write(u32);
                        break;
                    case DateTime:
                        bw.Write((byte)XPlatformShared.Protocols.DataTypes.DATETIME);
                        bw.Write((DateTime)kvp.Value!);
                        break;
                    case string s:
                        bw.Write((byte)XPlatformShared.Protocols.DataTypes.STRING);
                        bw.Write(s);
                        break;
                    default:
                        bw.Write((byte)XPlatformShared.Protocols.DataTypes.NULL);
                        break;
                }
            }
        }

        /// <summary>
        /// Adds only when the key is absent and reports whether it did; an existing entry keeps its
        /// value.
        /// </summary>
        public static bool TryAdd(this Dictionary<string, object> dictionary, string key, object value)
        {
            if (dictionary.ContainsKey(key))
                return false;

            dictionary.Add(key, value);

            return true;
        }

        /// <summary>
        /// Reads an Int32 count and then key/boolean pairs, adding them to the existing entries
        /// without clearing and keeping the first value for a repeated key; it returns the same
        /// instance so calls can be chained.
        /// </summary>
        public static Dictionary<string, bool> SerializeIn(this Dictionary<string, bool> dictionary, System.IO.BinaryReader br)
        {
            var count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var key = br.ReadString();
                var value = br.ReadBoolean();
                if (!dictionary.ContainsKey(key))
                    dictionary.Add(key, value);
            }
            return dictionary;
        }

        /// <summary>
        /// Writes the count and then each key and boolean, the layout the boolean SerializeIn
        /// expects.
        /// </summary>
        public static void SerializeOut(this Dictionary<string, bool> dictionary, System.IO.BinaryWriter bw)
        {
            bw.Write(dictionary.Count);
            foreach (var value in dictionary)
            {
                bw.WriteString(value.Key);
                bw.Write(value.Value);
            }
        }

        /// <summary>
        /// Makes a new dictionary with the same entries, using the default string comparer rather
        /// than the source's.
        /// </summary>
        public static Dictionary<string, bool> Copy(this Dictionary<string, bool> dictionary)
        {
            var result = new Dictionary<string, bool>();
            foreach (var value in dictionary)
            {
                result.Add(value.Key, value.Value);
            }
            return result;
        }

        /// <summary>
        /// Equal when the counts match and every key here is in obj with a value that Equals this
        /// side's value; because the counts are equal, this one-way check is enough.
        /// </summary>
        public static bool EqualsEx<T>(this Dictionary<uint, T> dictionary, Dictionary<uint, T> obj)
        {
            if (dictionary.Count != obj.Count)
                return false;

            foreach (var value in dictionary)
            {
                if (!obj.ContainsKey(value.Key))
                    return false;

                if (!value.Value.Equals(obj[value.Key]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Generic form of the same check; key lookups use obj's comparer.
        /// </summary>
        public static bool EqualsEx<K, V>(this Dictionary<K, V> dictionary, Dictionary<K, V> obj)
        {
            if (dictionary.Count != obj.Count)
                return false;

            foreach (var value in dictionary)
            {
                if (!obj.ContainsKey(value.Key))
                    return false;

                if (!value.Value.Equals(obj[value.Key]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Merges entries from kvpsToAppend whose keys are not already present; existing keys keep
        /// their values, and a null argument does nothing.
        /// </summary>
        public static void AppendKvps(this Dictionary<string, object> kvps, Dictionary<string, object>? kvpsToAppend)
        {
            if (kvpsToAppend == null)
                return;

            foreach (var value in kvpsToAppend)
            {
                kvps.TryAdd(value.Key, value.Value);
            }
        }

        /// <summary>
        /// Unlike the other SerializeIn overloads, this one clears the dictionary first, so it ends
        /// with exactly the streamed entries, with a repeated key keeping its first value.
        /// </summary>
        public static void SerializeIn(this Dictionary<string, string> dictionary, System.IO.BinaryReader br)
        {
            dictionary.Clear();

            var count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var key = br.ReadString();
                var value = br.ReadString();

                if(!dictionary.ContainsKey(key))
                dictionary.Add(key, value);
            }
        }

        /// <summary>
        /// A null dictionary writes a count of zero; otherwise it writes the count and then each
        /// key and value with WriteString.
        /// </summary>
        public static void SerializeOut(this Dictionary<string, string>? dictionary, System.IO.BinaryWriter bw)
        {
            if(dictionary == null)
            {
                bw.Write(0);
                return;
            }
            bw.Write(dictionary.Count);

            foreach (var value in dictionary)
            {
                bw.WriteString(value.Key);
                bw.WriteString(value.Value);
            }
        }

    }
}
