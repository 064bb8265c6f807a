/*
 * Reads values from a binary stream in the same order the writer extensions emit them. The
 * parameter-list Read checks a ushort count against the declared Variables. For each entry it then
 * reads a type byte and an array flag, checks both against the declaration, and passes them to the
 * single-value Read. That method reads an Int32 length and the elements for arrays, or switches on
 * the type tag for a scalar. Any change to the read order must be mirrored in the writer.
 */
using XPlatformShared.Protocols;
using XPlatformShared.Data;
using System;

namespace System.IO
{
    public static class RoapBinaryReaderExtensions
    {
        public static object Read(this BinaryReader br, DataTypes dataType, bool isArray)
        {
            if (isArray)
            {
                // Matches the Int32 length the writer emits before array items; a negative value
                // can only come from corrupt or foreign data.
                var length = br.ReadInt32();
                if (length < 0)
                    throw new InvalidDataException("Invalid array length.");

                // For SERIALIZABLE this consumes the element type from the stream; for every other
                // tag it only maps the tag to a CLR type without reading.
                var type = br.GetDataType(dataType);
                // Rejects an unknown or non-ISerializable element type before any array is
                // allocated.
                if (dataType == DataTypes.SERIALIZABLE && (type == null || !typeof(ISerializable).IsAssignableFrom(type)))
                    throw new InvalidDataException("Invalid array element type.");

                // Builds a typed array, so an INT array of length 3 becomes int[3] rather than
                // object[3].
                var values = Array.CreateInstance(type, length);

                if (dataType == DataTypes.SERIALIZABLE)
                    for (int i = 0; i < length; i++)
                        values.SetValue(br.ReadSerializable(type), i);
                else
                    for (int i = 0; i < length; i++)
                        values.SetValue(br.Read(dataType, false), i);

                return values;
            }

            switch (dataType)
            {
                case DataTypes.VOID: return null;
                case DataTypes.BOOL: return br.ReadBoolean();
                case DataTypes.BYTE: return br.ReadByte();
                case DataTypes.INT16: return br.ReadInt16();
                case DataTypes.UINT16: return br.ReadUInt16();
                case DataTypes.INT: return br.ReadInt32();
                case DataTypes.UINT: return br.ReadUInt32();
                case DataTypes.INT64: return br.ReadInt64();
                case DataTypes.UINT64: return br.ReadUInt64();
                case DataTypes.STRING: return br.ReadString();
                case DataTypes.DECIMAL: return br.ReadDecimal();
                // Rebuilds the value from the Int64 ticks the writer stores; the result has
                // DateTimeKind.Unspecified.
                case DataTypes.DATETIME: return new DateTime(br.ReadInt64());
                case DataTypes.SERIALIZABLE: return br.ReadSerializable();
                // Tags outside this list cannot be decoded and abort the read.
                default: throw new NotImplementedException();
            }
        }

        private static Type GetDataType(this BinaryReader br, DataTypes dataType)
        {
            switch (dataType)
            {
                case DataTypes.BOOL: return typeof(bool);
                case DataTypes.BYTE: return typeof(byte);
                case DataTypes.INT16: return typeof(short);
                case DataTypes.UINT16: return typeof(ushort);
                case DataTypes.INT: return typeof(int);
                case DataTypes.UINT: return typeof(uint);
                case DataTypes.INT64: return typeof(long);
                case DataTypes.UINT64: return typeof(ulong);
                case DataTypes.STRING: return typeof(string);
                case DataTypes.DECIMAL: return typeof(decimal);
                case DataTypes.DATETIME: return typeof(DateTime);
                case DataTypes.SERIALIZABLE: return br.ReadSerializableType();
                default: throw new NotImplementedException();
            }
        }

        public static object[] Read(this BinaryReader br, Variable[] parameters)
        {
            var values = new object[parameters.Length];
            // The count comes before the entries; a different count rejects the whole list.
            if (br.ReadUInt16() != parameters.Length)
                throw new Exception("Parameter mismatch.");

            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                var dataType = (DataTypes)br.ReadByte();
                // A VOID tag leaves this slot null and reads nothing further for it.
                if (dataType != DataTypes.VOID)
                {
                    if (dataType != parameter.DataType)
                        throw new Exception("Parameter data type mismatch.");

                    var isArray = br.ReadBoolean();

                    if (isArray != parameter.IsArray)
                        throw new Exception("Parameter array mismatch.");

                    values[i] = br.Read(dataType, isArray);
                }
            }

            return values;
        }
    }
}
