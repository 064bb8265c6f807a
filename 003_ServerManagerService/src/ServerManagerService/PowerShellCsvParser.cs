using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using XPlatformShared.Data;

namespace ServerManagerService
{
    /// <summary>
    /// Runs a PowerShell monitor's script for the console (a test run): gives its output as it is,
    /// or read as CSV (the script ending in ConvertTo-Csv / Export-Csv style output: a header line
    /// of column names, then one line per row; lines starting with '#' are skipped).
    /// </summary>
    public static class PowerShellCsvParser
    {
        public static string ExecutePowerShellScriptRaw(object sender, uint hostId, PowerShellMonitorModel m)
        {
            var host = HostsObject.Instance.Get(hostId);
            var srm = new PowerShellMonitorService(sender, host, m, MonitorsObject.Instance).ExecuteAsync().GetAwaiter().GetResult();
            var rm = (PowerShellMonitorResultModel)srm.ResultModel;
            return rm.Output;
        }

        public static DataTableEx ExecutePowerShellScript(object sender, uint hostId, PowerShellMonitorModel m)
        {
            return Parse(m.FileName ?? "PowerShell", ExecutePowerShellScriptRaw(sender, hostId, m));
        }

        /// <summary>The CSV text as a table of string columns.</summary>
        public static DataTableEx Parse(string tableName, string csv)
        {
            var table = new DataTableEx(tableName);
            var lines = (csv ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Where(l => !l.StartsWith("#")).ToList();
            if (lines.Count == 0)
                return table;
            var header = SplitLine(lines[0]);
            foreach (var name in header)
                table.AddColumn(name, name, DataTableDataTypes.String, true);
            foreach (var line in lines.Skip(1))
            {
                var cells = SplitLine(line);
                var row = new object[header.Count];
                for (int i = 0; i < row.Length; i++)
                    row[i] = i < cells.Count ? cells[i] : null;
                table.AddRow(row);
            }
            return table;
        }

        /// <summary>The fields of a CSV line: comma separated, optionally quoted ("" is a quote).</summary>
        private static List<string> SplitLine(string line)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else sb.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { fields.Add(sb.ToString()); sb.Length = 0; }
                else sb.Append(c);
            }
            fields.Add(sb.ToString());
            return fields;
        }
    }
}
