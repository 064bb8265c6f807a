/*
 * Classifies DataTableDataTypes values as text or numeric and maps each one to the CLR type its
 * cells hold. The three methods keep separate lists, so one type can count as both text and
 * numeric.
 */
using System;

namespace XPlatformShared.Data
{
    public static class DataTableDataTypeExtensions
    {
        /// <summary>
        /// Returns false only for Level, ISerializable and the values whose byte form is 28 through
        /// 30; every other type, numeric ones included, counts as text. The cast to byte means the
        /// range check uses the enum's numeric value, not its name.
        /// </summary>
        public static bool IsText(this DataTableDataTypes type)
        {
            switch (type)
            {
                case DataTableDataTypes.Level:
                case DataTableDataTypes.ISerializable:
                    return false;
            }
            byte value = (byte)type;
            if (value >= 28 && value <= 30)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gauge, Bool, IsRunning, DateTime and TimeSpan are not numeric here, even though Gauge
        /// cells hold int.
        /// </summary>
        public static bool IsNumeric(this DataTableDataTypes type)
        {
            switch (type)
            {
                case DataTableDataTypes.Byte:
                case DataTableDataTypes.Int16:
                case DataTableDataTypes.Int32:
                case DataTableDataTypes.Int64:
                case DataTableDataTypes.UInt16:
                case DataTableDataTypes.UInt32:
                case DataTableDataTypes.UInt64:
                case DataTableDataTypes.Float:
                case DataTableDataTypes.Double:
                case DataTableDataTypes.Decimal:
                case DataTableDataTypes.FileSystemSize:
                case DataTableDataTypes.Percent:
                case DataTableDataTypes.EventId:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the non-nullable type even though cells are read as nullable values; this
        /// matches a cell's GetType(), since a nullable with a value boxes as its underlying type.
        /// Level and Flag give byte, not their enum types.
        /// </summary>
        public static Type GetDataType(this DataTableDataTypes type)
        {
            switch (type)
            {
                case DataTableDataTypes.String:
                case DataTableDataTypes.DropDown:
                    return typeof(string);

                case DataTableDataTypes.Bool:
                    return typeof(bool);

                case DataTableDataTypes.Byte:
                    return typeof(byte);

                case DataTableDataTypes.Int16:
                    return typeof(short);

                case DataTableDataTypes.Int32:
                    return typeof(int);

                case DataTableDataTypes.Int64:
                    return typeof(long);

                case DataTableDataTypes.UInt16:
                    return typeof(UInt16);

                case DataTableDataTypes.UInt32:
                    return typeof(UInt32);

                case DataTableDataTypes.UInt64:
                    return typeof(UInt64);

                case DataTableDataTypes.Float:
                    return typeof(float);

                case DataTableDataTypes.Double:
                    return typeof(double);

                case DataTableDataTypes.Decimal:
                    return typeof(decimal);

                case DataTableDataTypes.DateTime:
                    return typeof(DateTime);

                case DataTableDataTypes.TimeSpan:
                    return typeof(TimeSpan);

                case DataTableDataTypes.Level:
                case DataTableDataTypes.Flag:
                    return typeof(byte);

                case DataTableDataTypes.FileSystemSize:
                    return typeof(ulong);

                case DataTableDataTypes.Percent:
                case DataTableDataTypes.Gauge:
                case DataTableDataTypes.EventId:
                    return typeof(int);

                case DataTableDataTypes.IsRunning:
                    return typeof(bool);

                case DataTableDataTypes.ISerializable:
                    return typeof(Protocols.ISerializable);
            }
            // Any type without a case gives null; these are the same types that SerializeIn reads
            // as an empty cell.
            return null;
        }
    }
}
