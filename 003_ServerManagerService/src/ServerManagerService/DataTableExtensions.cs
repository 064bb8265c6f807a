using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using XPlatformShared.Data;

namespace ServerManagerService
{
    /// <summary>
    /// Builds the tables the log readers and reports return from log entries (or other row
    /// models) and column models. A cell is found by the column's key: first among the entry's
    /// own column values (the template columns), then as a property whose name is the key in
    /// Pascal case ("EVENT_ID" reads EventId); "TIME" reads the entry's time, "LEVEL_IMAGE" its
    /// level, "RECORD_ID" its id and "EVENT" its event id. A key with no value gives an empty cell.
    /// </summary>
    public static class DataTableExtensions
    {
        private static readonly Dictionary<string, string> propertyAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "TIME", "DateTime" },
            { "DATE", "DateTime" },
            { "LEVEL_IMAGE", "Level" },
            { "RECORD_ID", "Id" },
            { "EVENT", "EventIdentifier" },
            { "STATUS", "HashStatus" },
        };

        public static DataTableEx CreateTableFromRows<T>(string tableName, IEnumerable<ColumnModel> columns, IEnumerable<T> entries)
        {
            var table = new DataTableEx(tableName);
            var columnList = (columns ?? Enumerable.Empty<ColumnModel>()).ToList();
            foreach (ColumnModel column in columnList)
            {
                table.AddColumn(column.Key, column.Name ?? column.Key, column.DataType, column.Enabled);
            }

            if (entries == null)
            {
                return table;
            }

            foreach (T entry in entries)
            {
                object[] cells = columnList.Select(c => ToCell(GetValue(entry, c.Key), c.DataType)).ToArray();
                if (entry is BaseEntry baseEntry)
                {
                    table.AddRow(baseEntry.Id, cells);
                }
                else
                {
                    table.AddRow(cells);
                }
            }

            return table;
        }

        /// <summary>
        /// A report's table of log entries of a log type, in the report's columns.
        /// </summary>
        public static DataTableEx CreateReportTableFromRows<T>(string tableName, ColumnsModel columns, LogTypes logType, IEnumerable<T> entries)
        {
            var table = new DataTableEx(tableName);
            table.PopulateTableFromRows(columns, logType, entries);
            return table;
        }

        /// <summary>
        /// The tables of a report's content: one table of the entries in the report's columns.
        /// </summary>
        public static IEnumerable<DataTableEx> CreateTablesFromRows<T>(string tableName, ColumnsModel columns, IEnumerable<T> entries)
        {
            return new[] { CreateTableFromRows(tableName, columns, entries) };
        }

        /// <summary>
        /// Adds the columns to the table and a row per entry (entries of the log type).
        /// </summary>
        public static void PopulateTableFromRows<T>(this DataTableEx table, ColumnsModel columns, LogTypes logType, IEnumerable<T> entries)
        {
            var columnList = (columns ?? Enumerable.Empty<ColumnModel>()).ToList();
            foreach (ColumnModel column in columnList)
            {
                table.AddColumn(column.Key, column.Name ?? column.Key, column.DataType, column.Enabled);
            }
            foreach (T entry in entries ?? Enumerable.Empty<T>())
            {
                object[] cells = columnList.Select(c => ToCell(GetValue(entry, c.Key), c.DataType)).ToArray();
                if (entry is BaseEntry baseEntry)
                {
                    table.AddRow(baseEntry.Id, cells);
                }
                else
                {
                    table.AddRow(cells);
                }
            }
        }

        /// <summary>
        /// The results of the items of a collection result as one table (item, state, duration,
        /// message); none when it has no items.
        /// </summary>
        public static IEnumerable<DataTableEx> GetDataTables(this IResultModelCollection collection, bool isHtml)
        {
            if (collection?.ResultItems == null || collection.ResultItems.Length == 0)
            {
                return Enumerable.Empty<DataTableEx>();
            }
            return new[] { CreateTableFromRows(Resources.RESULTS, SResultModel.ColumnModels(Resources.KEY), collection.ResultItems) };
        }

        /// <summary>
        /// The value of the entry for the column key, or null.
        /// </summary>
        public static object GetValue(object entry, string key)
        {
            if (entry == null || string.IsNullOrEmpty(key))
            {
                return null;
            }

            if (entry is BaseEntry baseEntry && baseEntry.ColumnValueModels.TryGetValue(key, out ColumnValueModel columnValue))
            {
                return columnValue.Value;
            }

            PropertyInfo property = FindProperty(entry.GetType(), key);
            if (property == null && propertyAliases.TryGetValue(key, out string alias))
            {
                property = entry.GetType().GetProperty(alias, BindingFlags.Public | BindingFlags.Instance);
            }
            return property?.GetValue(entry);
        }

        /// <summary>
        /// The value in the form the table writes for the column's type: the text of a text column,
        /// the byte of a level or flag column, the value itself otherwise.
        /// </summary>
        private static object ToCell(object value, DataTableDataTypes type)
        {
            if (value == null)
            {
                return null;
            }
            switch (type)
            {
                case DataTableDataTypes.String:
                case DataTableDataTypes.DropDown:
                    return value.ToString();
                case DataTableDataTypes.Level:
                case DataTableDataTypes.Flag:
                    return Convert.ToByte(value);
            }
            return value;
        }

        private static PropertyInfo FindProperty(Type type, string key)
        {
            string name = string.Concat(key.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => char.ToUpperInvariant(part[0]) + part.Substring(1).ToLowerInvariant()));
            return type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        }
    }
}
