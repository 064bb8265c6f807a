using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EvriVio;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService
{
    /// <summary>
    /// Writes the tables of action data for the exports: CSV and text (Csv, Txt, text mails) and
    /// HTML tables or label/value rows (Html). Only enabled columns are written; image columns
    /// become the level, flag or running images, whose file names are returned so the exporter
    /// can copy them beside the page.
    /// </summary>
    public static class DataTableExportExtensions
    {
        private static bool IsImage(DataTableDataTypes type)
            => type == DataTableDataTypes.Image || type == DataTableDataTypes.ResultImage || type == DataTableDataTypes.RawImage
               || type == DataTableDataTypes.Flag || type == DataTableDataTypes.IsRunning;

        private static IEnumerable<int> TextColumns(DataTableEx dt)
            => Enumerable.Range(0, dt.Columns.Count).Where(i => dt.Columns[i].Enabled && dt.Columns[i].DataType.IsText());

        private static string Text(DataTableEx dt, DataRowEx row, int i)
        {
            var value = row[i];
            if (value == null)
                return string.Empty;
            if (dt.Columns[i].DataType == DataTableDataTypes.FileSystemSize && value is ulong size)
                return size.ToFileSystemString();
            return value.ToString();
        }

        /// <summary>The table as CSV: with the title line when withTitle, the header, then the rows.</summary>
        public static void ToCsvTable(this DataTableEx dt, TextWriter sw, bool withTitle)
        {
            var columns = TextColumns(dt).ToList();
            if (withTitle)
                sw.WriteLine(dt.TableName.ToCsv());
            sw.WriteLine(string.Join(",", columns.Select(i => (dt.Columns[i].ColumnName ?? string.Empty).ToCsv())));
            foreach (var row in dt.Rows)
                sw.WriteLine(string.Join(",", columns.Select(i => Text(dt, row, i).ToCsv())));
            sw.WriteLine();
        }

        /// <summary>The table as an aligned text table (with its name as the first line when withTitle).</summary>
        public static void ToAsciiTable(this DataTableEx dt, TextWriter sw, bool withTitle)
        {
            var text = dt.ToAsciiTable();
            if (text == null)
                return;
            if (!withTitle)
            {
                var newLine = text.IndexOf('\n');
                text = newLine >= 0 ? text.Substring(newLine + 1) : text;
            }
            sw.WriteLine(text);
        }

        /// <summary>Each row as "column: value" lines, rows separated by a blank line.</summary>
        public static void ToAsciiRows(this DataTableEx dt, TextWriter sw)
        {
            var columns = TextColumns(dt).ToList();
            foreach (var row in dt.Rows)
            {
                foreach (var i in columns)
                    sw.WriteLine((dt.Columns[i].ColumnName ?? dt.Columns[i].Key) + ": " + Text(dt, row, i));
                sw.WriteLine();
            }
        }

        /// <summary>The table, split by its group-by column when it has one.</summary>
        public static IEnumerable<DataTableEx> GetDataTables(this DataTableEx dt, bool isHtml)
        {
            var groupBy = dt.GetGroupByColumn();
            if (groupBy == null)
                return new[] { dt };
            return dt.GroupBy(groupBy.Key).Select(g => dt.CopyToDataTable($"{dt.TableName} | {g.GroupName}", g.Rows)).ToList();
        }

        private static string ImageFileName(object value)
        {
            switch (value)
            {
                case Level level: return Html.MapLevelToFilename(level);
                case ResultState state: return Html.MapLevelToFilename(state.ToLevel());
                case FlagTypes flag: return Html.MapFlagToFilename(flag);
                case bool isRunning: return Html.MapIsRunningToFilename(isRunning);
                case EventLogEntryType entryType: return Html.MapEvtXLevelToFilename(entryType);
                case string fileName when !string.IsNullOrEmpty(fileName): return fileName;
                default: return null;
            }
        }

        private static string Cell(DataTableEx dt, DataRowEx row, int i, ActionData ad, List<string> images)
        {
            var column = dt.Columns[i];
            if (IsImage(column.DataType))
            {
                var image = ImageFileName(row[i]);
                if (image == null)
                    return string.Empty;
                if (!images.Contains(image))
                    images.Add(image);
                return "<img src=\"" + Path.GetFileName(image) + "\">";
            }
            var text = Text(dt, row, i);
            return ad == null || ad.EscapeHtml(i, dt) ? text.ToHtml(true) : text;
        }

        private static IEnumerable<int> HtmlColumns(DataTableEx dt)
            => Enumerable.Range(0, dt.Columns.Count).Where(i => dt.Columns[i].Enabled && (dt.Columns[i].DataType.IsText() || IsImage(dt.Columns[i].DataType)));

        /// <summary>The table as an HTML table with its name as caption; returns the image files it shows.</summary>
        public static IEnumerable<string> ToHtmlTable(this DataTableEx dt, StringBuilder sb, DirectoryInfo directory, ActionData ad)
        {
            var images = new List<string>();
            var columns = HtmlColumns(dt).ToList();
            sb.AppendLine("<table>");
            sb.AppendLine("<caption>" + (dt.TableName ?? string.Empty).ToHtml(true) + "</caption>");
            sb.Append("<tr>");
            foreach (var i in columns)
                sb.Append("<th>" + (IsImage(dt.Columns[i].DataType) ? string.Empty : (dt.Columns[i].ColumnName ?? string.Empty).ToHtml(true)) + "</th>");
            sb.AppendLine("</tr>");
            foreach (var row in dt.Rows)
            {
                sb.Append("<tr>");
                foreach (var i in columns)
                    sb.Append("<td>" + Cell(dt, row, i, ad, images) + "</td>");
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");
            return images;
        }

        /// <summary>Each row as label/value rows of the page's table; returns the image files they show.</summary>
        public static IEnumerable<string> ToHtmlRows(this DataTableEx dt, StringBuilder sb, DirectoryInfo directory, ActionData ad)
        {
            var images = new List<string>();
            var columns = HtmlColumns(dt).ToList();
            foreach (var row in dt.Rows)
            {
                foreach (var i in columns)
                    sb.AppendLine("<tr><td class=\"label\">" + (dt.Columns[i].ColumnName ?? string.Empty).ToHtml(true) + "</td><td class=\"value\">" + Cell(dt, row, i, ad, images) + "</td></tr>");
                sb.AppendLine("<tr><td colspan=\"2\"></td></tr>");
            }
            return images;
        }
    }
}
