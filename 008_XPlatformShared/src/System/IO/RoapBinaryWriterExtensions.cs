/*
 * Writes parameter values in the layout the reader extensions expect. The parameter-list Write
 * emits a ushort count. For each value it then writes either a single zero byte for null, or the
 * full encoding via the single-value Write. That encoding is a type byte, then an array flag, then
 * either a length and items or one item through WriteItem.
 */
using XPlatformShared.Data;
using XPlatformShared.Protocols;

namespace System.IO
{
    public static class RoapBinaryWriterExtensions
    {
        public static void Write(this BinaryWriter bw, DataTypes dataType, object value)
        {
            bw.Write((byte)dataType);

            if (dataType == DataTypes.VOID)
                return;

            // A null string is sent as empty so the reader still finds a string; any other null
            // writes only the tag.
            if (value == null)
            {
                if (dataType == DataTypes.STRING)
                    value = string.Empty;
                else
                    return;
            }

            // Array-ness comes from the runtime type of the value, not from the declared Variable.
            var isArray = value.GetType().IsArray;
            bw.Write(isArray);

            if (isArray)
            {
                var values = (Array)value;
                bw.Write(values.Length);

                if (dataType == DataTypes.SERIALIZABLE)
                    bw.WriteSerializableArray(values);
                else
                    foreach (var item in values)
                        bw.WriteItem(dataType, item);
            }
            else
            {
                bw.WriteItem(dataType, value);
            }
        }

        private static void WriteItem(this BinaryWriter bw, DataTypes dataType, object value)
        {
            switch (dataType)
            {
                case DataTypes.SERIALIZABLE: bw.Write((ISerializable)value); break;
                case DataTypes.VOID: break;
                case DataTypes.BOOL: bw.Write((bool)value); break;
                case DataTypes.BYTE: bw.Write((byte)value); break;
                case DataTypes.INT16: bw.Write((short)value); break;
                case DataTypes.UINT16: bw.Write((ushort)value); break;
                case DataTypes.INT: bw.Write((int)value); break;
                case DataTypes.UINT: bw.Write((uint)value); break;
                case DataTypes.INT64: bw.Write((long)value); break;
                case DataTypes.UINT64: bw.Write((ulong)value); break;
                case DataTypes.STRING: bw.Write((string)value); break;
                case DataTypes.DECIMAL: bw.Write((decimal)value); break;
                // Only Ticks are stored, so the Kind of the DateTime is not carried across.
                case DataTypes.DATETIME: bw.Write(((DateTime)value).Ticks); break;
                default: throw new NotImplementedException();
            }
        }

        public static void Write(this BinaryWriter bw, Variable[] parameters, object[] values)
        {
            if (parameters == null || values == null)
            {
                // A missing parameter or value list is encoded as a count of zero.
                bw.Write((ushort)0);
                return;
            }

            if (parameters.Length != values.Length)
                throw new Exception("Parameter mismatch.");

            bw.Write((ushort)parameters.Length);
            for (var i = 0; i < parameters.Length; i++)
            {
                // A null value is written as one zero byte with no array flag or payload.
                if (values[i] != null)
                {
                    bw.Write(parameters[i].DataType, values[i]);
                }
                else
                    bw.Write((byte)0);
            }
        }
    }
}
