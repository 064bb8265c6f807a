/*
 * Extension methods that write values to a BinaryWriter using two prefix schemes. Arrays get an
 * Int32 count followed by their elements, and a null array is written as count 0, so it reads back
 * the same as an empty one. Nullable values get a one-byte bool presence flag, followed by the
 * value only when the flag is true. DateTime and TimeSpan are stored as Int64 ticks. The final
 * Write overload picks one of these writers from a DataTableDataTypes tag, so a reader must apply
 * the same tags in the same order.
 */
using XPlatformShared.Data;
using XPlatformShared.Protocols;
using System.Collections.Generic;

namespace System.IO
{
    public static class BinaryWriterExtensions
    {
        /// <summary>
        /// Writes an Int32 length and then the raw bytes. For example, {1,2,3} takes 7 bytes: a
        /// length of 3 followed by the three bytes.
        /// </summary>
        public static void WriteBytes(this BinaryWriter bw, byte[] value)
        {
            if (value == null)
            {
                // The literal 0 is an int, so this writes a 4-byte Int32 count that matches the
                // width of value.Length; null therefore reads back as an empty array.
                bw.Write(0);
                return;
            }

            bw.Write(value.Length);
            bw.Write(value);
        }

        /// <summary>
        /// Only Ticks is stored, so the DateTimeKind is not written and is not preserved.
        /// </summary>
        public static void Write(this BinaryWriter bw, DateTime value)
        {
            bw.Write(value.Ticks);
        }

        /// <summary>
        /// Writes 1 byte when null, or 9 bytes when present: the true flag followed by 8 bytes of
        /// ticks through the DateTime overload above.
        /// </summary>
        public static void Write(this BinaryWriter bw, DateTime? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        /// <summary>
        /// Produces exactly the same bytes as Write(DateTime?), under a name that cannot be
        /// confused with another overload.
        /// </summary>
        public static void WriteNullableDateTime(this BinaryWriter bw, DateTime? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        /// <summary>
        /// Writes a count and then each element as a 4-byte little-endian Int32, so {5,6} takes 12
        /// bytes.
        /// </summary>
        public static void Write(this BinaryWriter bw, int[] value)
        {
            if (value == null)
            {
                bw.Write(0);
                return;
            }

            bw.Write(value.Length);
            foreach (var i in value)
                bw.Write(i);
        }

        /// <summary>
        /// Null is replaced by an empty string before the length-prefixed write, so null and ""
        /// cannot be told apart once written.
        /// </summary>
        public static void WriteString(this BinaryWriter bw, string value)
        {
            if (value == null)
                value = string.Empty;
            bw.Write(value);
        }

        /// <summary>
        /// Each element goes through WriteString, so a null element is written as an empty string
        /// and the element count still holds.
        /// </summary>
        public static void Write(this BinaryWriter bw, string[] value)
        {
            if (value == null)
            {
                bw.Write(0);
                return;
            }

            bw.Write(value.Length);
            foreach (var i in value)
                bw.WriteString(i);
        }

        /// <summary>
        /// Stored as Int64 ticks, the same layout as DateTime.
        /// </summary>
        public static void Write(this BinaryWriter bw, TimeSpan value)
        {
            bw.Write(value.Ticks);
        }

        public static void Write(this BinaryWriter bw, TimeSpan? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        /// <summary>
        /// Each element is written as 4 bytes.
        /// </summary>
        public static void Write(this BinaryWriter bw, uint[] value)
        {
            if (value == null)
            {
                bw.Write(0);
                return;
            }

            bw.Write(value.Length);
            foreach (var i in value)
                bw.Write(i);
        }

        /// <summary>
        /// Each element is written as 2 bytes.
        /// </summary>
        public static void Write(this BinaryWriter bw, ushort[] value)
        {
            if (value == null)
            {
                bw.Write(0);
                return;
            }

            bw.Write(value.Length);
            foreach (var i in value)
                bw.Write(i);
        }

        public static void Write(this BinaryWriter bw, bool? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        /// <summary>
        /// A present value takes 3 bytes: the flag followed by the 2-byte short.
        /// </summary>
        public static void Write(this BinaryWriter bw, short? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        public static void Write(this BinaryWriter bw, int? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        public static void Write(this BinaryWriter bw, long? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        public static void Write(this BinaryWriter bw, ushort? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        public static void Write(this BinaryWriter bw, uint? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        public static void Write(this BinaryWriter bw, byte? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        public static void Write(this BinaryWriter bw, ulong? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        /// <summary>
        /// Unlike WriteBytes, the flag comes first, so null and empty stay distinct. Null takes 1
        /// byte, and an empty array takes 5 bytes: a true flag plus an Int32 zero.
        /// </summary>
        public static void WriteNullableByteArray(this BinaryWriter bw, byte[] value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Length);
            bw.Write(value);
        }

        public static void Write(this BinaryWriter bw, float? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        public static void Write(this BinaryWriter bw, double? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        /// <summary>
        /// A present decimal takes 17 bytes: the flag followed by the 16-byte decimal.
        /// </summary>
        public static void Write(this BinaryWriter bw, decimal? value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.Write(value.Value);
        }

        /// <summary>
        /// After a true flag, the table's own SerializeOut writes everything that follows.
        /// </summary>
        public static void WriteNullableDataTable(this BinaryWriter bw, DataTableEx value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            value.SerializeOut(bw);
        }

        /// <summary>
        /// After a true flag, the dictionary's SerializeOut extension writes its contents.
        /// </summary>
        public static void WriteNullableMetaData(this BinaryWriter bw, Dictionary<string, object> value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            value.SerializeOut(bw);
        }

        /// <summary>
        /// The runtime type's assembly-qualified name is written before the object's data, so the
        /// concrete type is recorded, not the declared one. The value must not be null, because
        /// GetType is called on it; use WriteNullableSerializable when null is possible.
        /// </summary>
        public static void Write(this BinaryWriter bw, ISerializable value)
        {
            bw.WriteString(value.GetType().AssemblyQualifiedName);
            value.SerializeOut(bw);
        }

        public static void WriteNullableSerializable(this BinaryWriter bw, ISerializable value)
        {
            if (value == null)
            {
                bw.Write(false);
                return;
            }

            bw.Write(true);
            bw.WriteString(value.GetType().AssemblyQualifiedName);
            value.SerializeOut(bw);
        }

        /// <summary>
        /// The element type is written once, taken from the array's declared element type, and the
        /// items are then written back to back with no count in between. Each item is cast to
        /// ISerializable, so an element that does not implement it throws InvalidCastException.
        /// </summary>
        public static void WriteSerializableArray(this BinaryWriter bw, Array array)
        {
            bw.WriteString(array.GetType().GetElementType().AssemblyQualifiedName);
            foreach (ISerializable item in array)
                item.SerializeOut(bw);
        }

        /// <summary>
        /// The boxed value is unboxed to the type that matches the tag, and unboxing needs the
        /// exact type. For example, a boxed int under Int64 throws InvalidCastException, while null
        /// casts cleanly and writes a false flag. A tag not listed here writes nothing.
        /// </summary>
        public static void Write(this BinaryWriter bw, DataTableDataTypes type, object value)
        {
            switch (type)
            {
                case DataTableDataTypes.DropDown:
                // DropDown shares the String layout: a length-prefixed string, with null written
                // as empty.
                case DataTableDataTypes.String: bw.WriteString((string)value); break;
                case DataTableDataTypes.Bool: bw.Write((bool?)value); break;
                case DataTableDataTypes.Byte: bw.Write((byte?)value); break;
                case DataTableDataTypes.Int16: bw.Write((short?)value); break;
                case DataTableDataTypes.Int32: bw.Write((int?)value); break;
                case DataTableDataTypes.Int64: bw.Write((long?)value); break;
                case DataTableDataTypes.UInt16: bw.Write((ushort?)value); break;
                case DataTableDataTypes.UInt32: bw.Write((uint?)value); break;
                case DataTableDataTypes.UInt64: bw.Write((ulong?)value); break;
                case DataTableDataTypes.DateTime: bw.Write((DateTime?)value); break;
                case DataTableDataTypes.TimeSpan: bw.Write((TimeSpan?)value); break;
                case DataTableDataTypes.Float: bw.Write((float?)value); break;
                case DataTableDataTypes.Double: bw.Write((double?)value); break;
                case DataTableDataTypes.Decimal: bw.Write((decimal?)value); break;
                case DataTableDataTypes.Level:
                // Level and Flag are written as one bare byte with no presence flag, and null
                // becomes 0. The value must be a boxed byte.
                case DataTableDataTypes.Flag: bw.Write((byte)(value == null ? 0 : (byte)value)); break;
                case DataTableDataTypes.Percent:
                case DataTableDataTypes.Gauge:
                // Percent, Gauge and EventId share the nullable Int32 layout of 1 or 5 bytes.
                case DataTableDataTypes.EventId: bw.Write((int?)value); break;
                // Uses the nullable UInt64 layout of 1 or 9 bytes.
                case DataTableDataTypes.FileSystemSize: bw.Write((ulong?)value); break;
                case DataTableDataTypes.IsRunning: bw.Write((bool?)value); break;
                // Writes a flag, and when the value is present, the type name followed by the
                // object's data.
                case DataTableDataTypes.ISerializable: bw.WriteNullableSerializable((ISerializable)value); break;
            }
        }
    }
}
