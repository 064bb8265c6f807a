/*
 * Maps a CLR type back to a DataTableDataTypes value, the reverse of GetDataType for the basic
 * types.
 */
using System;
using XPlatformShared.Protocols;

namespace XPlatformShared.Data
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Matches the exact type only, so int?, a class implementing ISerializable, or a null type
        /// all fall through to String. Round trips can lose detail: Percent gives int, which maps
        /// back to Int32, and DropDown gives string, which maps back to String.
        /// </summary>
        public static DataTableDataTypes ToDataType(this Type type)
        {
            if (type == typeof(bool)) return DataTableDataTypes.Bool;
            if (type == typeof(byte)) return DataTableDataTypes.Byte;
            if (type == typeof(string)) return DataTableDataTypes.String;
            if (type == typeof(short)) return DataTableDataTypes.Int16;
            if (type == typeof(ushort)) return DataTableDataTypes.UInt16;
            if (type == typeof(int)) return DataTableDataTypes.Int32;
            if (type == typeof(uint)) return DataTableDataTypes.UInt32;
            if (type == typeof(long)) return DataTableDataTypes.Int64;
            if (type == typeof(ulong)) return DataTableDataTypes.UInt64;
            if (type == typeof(float)) return DataTableDataTypes.Float;
            if (type == typeof(double)) return DataTableDataTypes.Double;
            if (type == typeof(decimal)) return DataTableDataTypes.Decimal;
            if (type == typeof(DateTime)) return DataTableDataTypes.DateTime;
            if (type == typeof(TimeSpan)) return DataTableDataTypes.TimeSpan;
            if (type == typeof(ISerializable)) return DataTableDataTypes.ISerializable;
            return DataTableDataTypes.String;
        }
    }
}
