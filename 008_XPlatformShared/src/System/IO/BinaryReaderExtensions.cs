/*
 * Each reader must be called in exactly the order the matching writer was called, since the stream
 * carries no field markers. A nullable read consumes one bool and reads the value only when that
 * bool is true. A serializable value is resolved from its type name, checked against
 * ISerializable, then built and filled from the stream.
 */
using XPlatformShared.Protocols;

namespace System.IO
{
    /// <summary>
    /// The readers that mirror BinaryWriterExtensions: a nullable value is a bool "present" flag and then the
    /// value, a DateTime is its ticks, a serializable value is its type's assembly-qualified name and then its
    /// own SerializeOut.
    /// </summary>
    public static class BinaryReaderExtensions
    {
        public static DateTime ReadDateTime(this BinaryReader br)
        {
            // Only ticks are stored, so the result has DateTimeKind.Unspecified.
            return new DateTime(br.ReadInt64());
        }

        public static DateTime? ReadNullableDateTime(this BinaryReader br)
        {
            // A false flag consumes 1 byte and gives null; a true one consumes 1 + 8 bytes.
            return br.ReadBoolean() ? br.ReadDateTime() : (DateTime?)null;
        }

        public static TimeSpan? ReadNullableTimeSpan(this BinaryReader br)
        {
            return br.ReadBoolean() ? new TimeSpan(br.ReadInt64()) : (TimeSpan?)null;
        }

        public static bool? ReadNullableBool(this BinaryReader br)
        {
            // Two bools in a row: the presence flag, then the value.
            return br.ReadBoolean() ? br.ReadBoolean() : (bool?)null;
        }

        public static byte? ReadNullableByte(this BinaryReader br)
        {
            return br.ReadBoolean() ? br.ReadByte() : (byte?)null;
        }

        public static short? ReadNullableInt16(this BinaryReader br)
        {
            return br.ReadBoolean() ? br.ReadInt16() : (short?)null;
        }

        public static int? ReadNullableInt32(this BinaryReader br)
        {
            return br.ReadBoolean() ? br.ReadInt32() : (int?)null;
        }

        public static long? ReadNullableInt64(this BinaryReader br)
        {
            return br.ReadBoolean() ? br.ReadInt64() : (long?)null;
        }

        public static ushort? ReadNullableUInt16(this BinaryReader br)
        {
            return br.ReadBoolean() ? br.ReadUInt16() : (ushort?)null;
        }

        public static uint? ReadNullableUInt32(this BinaryReader br)
        {
            return br.ReadBoolean() ? br.ReadUInt32() : (uint?)null;
        }

        public static ulong? ReadNullableUInt64(this BinaryReader br)
        {
            return br.ReadBoolean() ? br.ReadUInt64() : (ulong?)null;
        }

        public static float? ReadNullableFloat(this BinaryReader br)
        {
            return br.ReadBoolean() ? br.ReadSingle() : (float?)null;
        }

        public static double? ReadNullableDouble(this BinaryReader br)
        {
            return br.ReadBoolean() ? br.ReadDouble() : (double?)null;
        }

        public static decimal? ReadNullableDecimal(this BinaryReader br)
        {
            return br.ReadBoolean() ? br.ReadDecimal() : (decimal?)null;
        }

        public static string[] ReadStrings(this BinaryReader br)
        {
            // An Int32 count comes first; 0 gives an empty array, and a negative count makes the
            // array creation throw OverflowException.
            var values = new string[br.ReadInt32()];
            for (int i = 0; i < values.Length; i++)
                values[i] = br.ReadString();
            return values;
        }

        public static Type ReadSerializableType(this BinaryReader br)
        {
            var name = br.ReadString();
            // With false, an unresolved name gives null instead of throwing, and that null is
            // rejected on the next line.
            var type = Type.GetType(name, false);
            if (type == null || !typeof(ISerializable).IsAssignableFrom(type))
                throw new InvalidDataException("Unknown serializable type " + name + ".");
            return type;
        }

        public static ISerializable ReadSerializable(this BinaryReader br)
        {
            // The type name precedes the value's own data.
            return br.ReadSerializable(br.ReadSerializableType());
        }

        /// <summary>
        /// Makes the value with its parameterless constructor and lets it read itself, or, where it has none,
        /// with its constructor that takes the reader.
        /// </summary>
        public static ISerializable ReadSerializable(this BinaryReader br, Type type)
        {
            // Searches for a parameterless constructor of any visibility; when there is none,
            // Activator only finds a public constructor taking the reader, and that constructor
            // reads the data itself, so SerializeIn is not called.
            if (type.GetConstructor(Reflection.BindingFlags.Instance | Reflection.BindingFlags.Public | Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                return (ISerializable)Activator.CreateInstance(type, br);
            // true lets a non-public parameterless constructor be used.
            var value = (ISerializable)Activator.CreateInstance(type, true);
            value.SerializeIn(br);
            return value;
        }

        public static ISerializable ReadNullableSerializable(this BinaryReader br)
        {
            // A false flag returns null without reading a type name.
            return br.ReadBoolean() ? br.ReadSerializable() : null;
        }
    }
}
