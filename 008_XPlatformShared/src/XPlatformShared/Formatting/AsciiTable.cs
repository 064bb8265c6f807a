/*
 * Builds a plain-text table: columns are declared with a name and an alignment, and rows are added
 * as string arrays. Generate measures every cell to size each column and joins the rendered lines
 * with CRLF. A cell that spans several lines is split into several stored rows at AddRow time, so
 * Generate only ever sees single-line cells. ShowBoarders decides whether a ruled frame with
 * padded cells is drawn, and ShowHeader whether the column names form the first row; both are read
 * at Generate time and default to false.
 */
using System;
using System.Collections;
using System.Text;
namespace XPlatformShared.Formatting
{

	public class AsciiTable
	{
        private bool showBoarders;
        private const int LEFT_BUFFER = 1;
		private const int RIGHT_BUFFER = 1;
		private const char SPC = ' ';
		private readonly ArrayList rows = new ArrayList();
		private readonly ArrayList columns = new ArrayList();

		private char vBoarderCharacter = '|';
		private char hBoarderCharacter = '-';

		public AsciiTable(){}

		public AsciiTable(bool showHeader) 
		{
			ShowHeader = showHeader;
		}
        /// <summary>
        /// Turning borders off also blanks the border characters, although the unbordered paths in
        /// Generate and getCell do not draw them.
        /// </summary>
        public bool ShowBoarders
        {
            get
            {
                return showBoarders;
            }
            set
            {
                showBoarders = value;
                if (showBoarders)
                {
                    vBoarderCharacter = '|';
                    hBoarderCharacter = '-';
                }
                else
                {
                    vBoarderCharacter = ' ';
                    hBoarderCharacter = ' ';
                }
            }
        }
        public bool ShowHeader { get; set; }
		/// <summary>
		/// Tabs become four spaces, and each '\n'-separated piece loses a trailing '\r'. If any
		/// cell has more than one line, the row is stored as one row per line plus an all-null
		/// spacer row; for example, ("a\nb", "x") becomes ["a","x"], ["b",""] and then an empty
		/// row. Cells without line breaks appear only on the first line, and the caller's array is
		/// changed in place when tabs are replaced.
		/// </summary>
		public void AddRow(params string[] columnItems)
		{
			int itemCount=1;

			string[][] lines = null;

			for (int i=0; i < columnItems.Length; i++)
			{
				if (columnItems[i] != null)
				{
					if (columnItems[i].Count('\t') > 0)
					{
						columnItems[i] = columnItems[i].Replace("\t", "    ");
					}

					var cellLines = columnItems[i].Split('\n');
					if (cellLines != null  &&  cellLines.Length > 1)
					{
						for (int j = 0; j < cellLines.Length; j++)
						{
							if (cellLines[j].EndsWith("\r"))
							{
								cellLines[j] = cellLines[j].Substring(0, cellLines[j].Length-1);
							}
						}

						itemCount = Math.Max(itemCount, cellLines.Length);
						if (lines == null)
						{
							lines = new string[columnItems.Length][];
						}
						lines[i] = cellLines;
					}
				}
			}

			if (itemCount > 1)
			{
				for (var i = 0; i < itemCount; i++)
				{
					string[] row = new string[columnItems.Length];
					for (int j = 0; j < columnItems.Length; j++)
					{
						// lines[j] is null for cells that had no line break, including null cells.
						if (lines[j] == null)
						{
							row[j] = i == 0 ? columnItems[j] : string.Empty;
						}
						else if (lines[j].Length > i)
						{
							row[j] = lines[j][i];
						}
						else
						{
							row[j] = string.Empty;
						}
					}
					rows.Add(row);
				}
				rows.Add(new string[columnItems.Length]);
			}
			else
			{
				rows.Add(columnItems);
			}
		}
		public void AddColumn()
		{
			columns.Add(new AsciiColumn());
		}
		public void AddColumn(string name, Alignment a)
		{
			columns.Add(new AsciiColumn(name, a));
		}
		public void AddColumn(string name)
		{
			columns.Add(new AsciiColumn(name, Alignment.LEFT));
		}
		
		public int RowCount => rows.Count;
		public int ColumnCount => columns.Count;
		/// <summary>
		/// Each column's width is the longest of its header name (when the header is shown) and its
		/// cells; cells past the last declared column are ignored.
		/// </summary>
		public string Generate()
		{
			int[] widths = new int[columns.Count];
			if (ShowHeader)
			{
				for (var i = 0; i < columns.Count; i++)
				{
					AsciiColumn column = (AsciiColumn) columns[i];
					if (column.Name.Length > widths[i])
					{
						widths[i] = column.Name.Length;
					}
				}
			}
			for (var i = 0; i < rows.Count; i++)
			{
				string[] row = (string[]) rows[i];
				for (var j = 0; j < row.Length; j++)
				{
					if (j == columns.Count)
					{
						break;
					}
					if (row[j] != null)
					{
						if (row[j].Length > widths[j])
						{
							widths[j] = row[j].Length;
						}
					}
				}
			}
			// With borders, each column takes its width plus three (a border and a one-space
			// buffer on each side), plus one for the closing border. Widths 3 and 5 give 6 + 8 + 1
			// = 15, the length of "| abc | hello |".
			var totalWidth = 0;
			for (var i = 0; i < widths.Length; i++)
            {
                if (showBoarders)
                {
                    totalWidth += 2+(widths[i] + 1);
                }
                else
                {
                    totalWidth += widths[i];
                }
			}
            if (totalWidth > 0)
            {
                totalWidth++;
            }

            // The array holds one slot per output line; with borders and a header these are the
            // top rule, the header, the rule under the header, the data rows and the bottom rule.
            string[] tableRows;
			if (ShowHeader)
			{
                if (showBoarders)
                {
                    tableRows = new string[3 + rows.Count + 1];
                }
                else
                {
                    tableRows = new string[1 + rows.Count];
                }
			}
			else
			{
                if (showBoarders)
                {
                    tableRows = new string[1 + rows.Count + 1];
                }
                else
                {
                    tableRows = new string[rows.Count];
                }
            }
			var thisRow = 0;
			if (ShowHeader)
			{
                if (showBoarders)
                {
                    tableRows[thisRow++] = getLine(totalWidth);
                }
				for (var i = 0; i < columns.Count; i++)
				{
					var column = (AsciiColumn) columns[i];

                    if (showBoarders)
                    {
                        tableRows[thisRow] += (vBoarderCharacter+getCell(column.Name, widths[i], column.Alignment));
                    }
                    else
                    {
                        tableRows[thisRow] += getCell(column.Name, widths[i], column.Alignment);
                    }
				}
                if (showBoarders)
                {
                    tableRows[thisRow] += vBoarderCharacter;
                }
                thisRow++;
			}
			
            if (showBoarders)
            {
                tableRows[thisRow++] = getLine(totalWidth);
            }
			
			for (var i = 0; i < rows.Count; i++)
			{
				string[] row = (string[]) rows[i];
				for (var j = 0; j < columns.Count; j++)
				{
					Alignment alignment = ((AsciiColumn) columns[j]).Alignment;

					// Missing or null cells render as empty text padded to the column width.
					var val = (j < row.Length && row[j] != null) ? row[j] : string.Empty;

                    if (showBoarders)
                    {
                        tableRows[thisRow] += (vBoarderCharacter + getCell(val, widths[j], alignment));
                    }
                    else
                    {
                        tableRows[thisRow] += getCell(val, widths[j], alignment);
                    }
				}
                if (showBoarders)
                {
                    tableRows[thisRow] += vBoarderCharacter;
                }
				thisRow++;
			}
			
			if (showBoarders)
            {
	            tableRows[thisRow++] = getLine(totalWidth);
            }

            // Trailing padding is trimmed from every line, and the lines are joined with "\r\n"
            // with no final line break.
            var retStr = new StringBuilder();
            for (var i = 0; i < tableRows.Length; i++)
            {
                if (i == 0)
                {
                    retStr.Append(tableRows[i].TrimEnd());
                }
                else
                {
                    retStr.Append("\r\n" + tableRows[i].TrimEnd());
                }
            }

            return retStr.ToString();
		}

		private string getLine(int width)
		{
			return getChars(hBoarderCharacter, width);
		}

		private string getChars(char val, int width)
		{
			var retVal = new char[width];
			for (var j = 0; j < retVal.Length; j++)
			{
				retVal[j] = val;
			}
			return new string(retVal);
		}

		/// <summary>
		/// Pads val to width by alignment: LEFT pads after the value and RIGHT pads before it. The
		/// one-space left buffer is added only with borders, while the right buffer is always
		/// added. val must not be longer than width, or the negative pad length throws; Generate
		/// keeps to this by sizing widths from every cell it renders.
		/// </summary>
		private string getCell(string val, int width, Alignment alignment)
		{
			var remainingWidth = width - val.Length;
            var retVal = string.Empty;

            if (showBoarders)
            {
                retVal = retVal + getChars(SPC, LEFT_BUFFER);
            }

			switch (alignment)
			{
				case Alignment.LEFT:
					retVal = retVal + val + getChars(SPC, remainingWidth);
					break;
				case Alignment.RIGHT:
					retVal = retVal + getChars(SPC, remainingWidth) + val;
					break;
			}

			retVal = retVal + getChars(SPC, RIGHT_BUFFER);

			return retVal;
		}
	}
	/// <summary>
	/// A default column has an empty name and left alignment.
	/// </summary>
	public class AsciiColumn {
		public Alignment Alignment;
		public string Name;
		public AsciiColumn()
		{
			Alignment = Alignment.LEFT;
			Name = string.Empty;
		}
		public AsciiColumn(string name, Alignment alignment)
		{
			Alignment = alignment;
			Name = name;
		}
	}
}
