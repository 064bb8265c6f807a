using System;
using System.Globalization;
using System.Linq;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>A row of a table as its grid shows it: the row, each cell's text (DisplayValues[i] for column i) and its value (Values[i], which the grid sorts on).</summary>
    public class RowData : BaseViewModel
    {
        public RowData(DataRowEx row)
        {
            Row = row;
            Values = row.Cells.ToArray();
            DisplayValues = row.Cells.Select(c => c is DateTime dt ? dt.ToString("g", CultureInfo.CurrentCulture) : Convert.ToString(c, CultureInfo.CurrentCulture)).ToArray();
        }

        public DataRowEx Row { get; }

        public string[] DisplayValues { get; }
    }
}
