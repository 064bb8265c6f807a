/*
 * Holds an in-memory table of typed columns and rows, plus two ordered lists of column
 * descriptions that drive sorting and nested grouping. Each column carries an Index that row cells
 * are read by, so the column-editing methods keep Index equal to list position. Sort reads
 * SortByColumns and reorders Rows with a type-aware comparator. GetDataTables splits rows
 * recursively by each GroupByColumns entry in turn, giving one sorted child table per leaf group.
 * SerializeOut and SerializeIn write and read the same field order behind a version byte.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using XPlatformShared.Formatting;

namespace XPlatformShared.Data
{
	public class DataTableEx : BaseExtendedProperties
	{
		/// <summary>
		/// Format version written first by SerializeOut; SerializeIn accepts no other value.
		/// </summary>
		const byte VERSION_0 = 0;

		public string TableName { get; set; }

		/// <summary>
		/// Property initializers run before the base constructor, so these lists already exist when
		/// base(br) runs.
		/// </summary>
		public List<DataColumnEx> Columns { get; private set; } = new List<DataColumnEx>();
		public List<DataRowEx> Rows { get; private set; } = new List<DataRowEx>();

		/// <summary>
		/// Grouping levels in order: entry 0 is the outermost split used by GetDataTables, and each
		/// child table receives the remaining entries.
		/// </summary>
		public List<ColumnDescriptionEx> GroupByColumns { get; private set; } = new List<ColumnDescriptionEx>();
		public List<ColumnDescriptionEx> SortByColumns { get; private set; } = new List<ColumnDescriptionEx>();

		public DataTableEx()
		{
		}

		public DataTableEx(string tableName)
		{
			TableName = tableName;
		}

		public DataTableEx(BinaryReader br) : base(br)
		{
		}

		/// <summary>
		/// Deep copy: columns and descriptions are cloned, and every row is rebuilt with this table
		/// as its owner instead of sharing the model's row objects.
		/// </summary>
		public DataTableEx(DataTableEx model)
		{
			TableName = model.TableName;

			foreach (var clm in model.Columns)
				Columns.Add(new DataColumnEx(clm));
			foreach (var gr in model.GroupByColumns)
				GroupByColumns.Add(new ColumnDescriptionEx(gr));
			foreach (var st in model.SortByColumns)
				SortByColumns.Add(new ColumnDescriptionEx(st));
			foreach (var r in model.Rows)
				Rows.Add(new DataRowEx(this, r));
		}

		/// <summary>
		/// Same as the copy constructor, but copyRows false gives a schema-only table with the same
		/// columns, grouping and sorting and no rows.
		/// </summary>
		public DataTableEx(DataTableEx model, bool copyRows)
		{
			TableName = model.TableName;

			foreach (var clm in model.Columns)
				Columns.Add(new DataColumnEx(clm));
			foreach (var gr in model.GroupByColumns)
				GroupByColumns.Add(new ColumnDescriptionEx(gr));
			foreach (var st in model.SortByColumns)
				SortByColumns.Add(new ColumnDescriptionEx(st));

			if (copyRows)
			{
				foreach (var r in model.Rows)
					Rows.Add(new DataRowEx(this, r));
			}
		}

		public void AddColumn(string name)
		{
			AddColumn(name, DataTableDataTypes.String);
		}
		public void AddColumn(string name, DataTableDataTypes dataType)
		{
			AddColumn(new DataColumnEx(name, dataType));
		}
		public void AddColumn(string name, DataTableDataTypes dataType, bool enabled)
		{
			AddColumn(new DataColumnEx(name, dataType, enabled));
		}
		public void AddColumn(string key, string name, DataTableDataTypes dataType, bool enabled)
		{
			AddColumn(new DataColumnEx(key, name, dataType, enabled));
		}
		public void AddColumn(string key, string name)
		{
			AddColumn(key, name, DataTableDataTypes.String, true);
		}
		public void AddColumn(string key, string name, DataTableDataTypes dataType)
		{
			AddColumn(key, name, dataType, true);
		}
		/// <summary>
		/// Index is set to the current count, so a column appended to a table with 3 columns gets
		/// Index 3, matching its list position.
		/// </summary>
		public void AddColumn(DataColumnEx clm)
		{
			clm.Index = Columns.Count;
			Columns.Add(clm);
		}

		/// <summary>
		/// Columns at or after the insert point move up by one so Index keeps matching list
		/// position; existing rows' cells are left untouched here.
		/// </summary>
		public void InsertColumn(int index, string name, DataTableDataTypes dataType)
		{
			for (int i = 0; i < Columns.Count; i++)
				if (i >= index)
					Columns[i].Index++;
			DataColumnEx clm = new DataColumnEx(name, dataType) { Index = index };
			Columns.Insert(index, clm);
		}

		/// <summary>
		/// The column at index is decremented too, but it is removed right after, so only later
		/// columns keep the shifted value.
		/// </summary>
		public void RemoveColumn(int index)
		{
			for (int i = 0; i < Columns.Count; i++)
				if (i >= index)
					Columns[i].Index--;
			Columns.RemoveAt(index);
		}

		/// <summary>
		/// Returns the position among enabled columns only; with A enabled, B disabled, C enabled,
		/// key of C gives 1, while GetColumnIndexFromKey gives 2.
		/// </summary>
		public int IndexOfFromKey(string key)
		{
			int index = 0;
			for (int i = 0; i < Columns.Count; i++)
			{
				if (Columns[i].Enabled)
				{
					if (Columns[i].Key == key)
						return index;
					index++;
				}
			}
			return -1;
		}
		/// <summary>
		/// Counts only enabled columns, like IndexOfFromKey; returns -1 when no enabled column has
		/// this name.
		/// </summary>
		public int IndexOf(string columnName)
		{
			int index = 0;
			for (int i = 0; i < Columns.Count; i++)
			{
				if (Columns[i].Enabled)
				{
					if (Columns[i].ColumnName == columnName)
						return index;
					index++;
				}
			}
			return -1;
		}

		public void AddRow(object[] cells)
		{
			// The cast selects the DataRowEx constructor that takes IEnumerable<object>, so the
			// array is treated as the cell list.
			Rows.Add(new DataRowEx(this, (IEnumerable<object>)cells));
		}
		public void AddRow(int id, object[] cells)
		{
			Rows.Add(new DataRowEx(this, (IEnumerable<object>)cells) { Id = id });
		}

		public void AddRow(IEnumerable<object> cells)
		{
			Rows.Add(new DataRowEx(this, cells));
		}
		public void AddRow(int id, IEnumerable<object> cells)
		{
			Rows.Add(new DataRowEx(this, cells) { Id = id });
		}

		/// <summary>
		/// The row is added as-is; unlike the other overloads it is not constructed with this table
		/// as owner.
		/// </summary>
		public void AddRow(DataRowEx dataRow)
		{
			Rows.Add(dataRow);
		}

		/// <summary>
		/// Silently does nothing unless both tables have the same columns in the same order;
		/// matching rows are appended as the same instances, not copies.
		/// </summary>
		public void Merge(DataTableEx dataTable)
		{
			if (Columns.Count != dataTable.Columns.Count)
				return;

			for (int i = 0; i < Columns.Count; i++)
			{
				// Casting to object selects the Equals(object) overload of DataColumnEx for the
				// comparison.
				if (!Columns[i].Equals((object)dataTable.Columns[i]))
					return;
			}

			foreach (var dr in dataTable.Rows)
				Rows.Add(dr);
		}

		public bool SchemaEquals(DataTableEx dataTable)
		{
			if (Columns.Count != dataTable.Columns.Count)
				return false;

			for (int i = 0; i < Columns.Count; i++)
			{
				if (!Columns[i].Equals((object)dataTable.Columns[i]))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Reads fields in exactly the order SerializeOut writes them: version, name, columns, sort
		/// list, group list, rows. Lists are appended to, not cleared.
		/// </summary>
		public override void SerializeIn(BinaryReader br)
		{
			base.SerializeIn(br);

			var version = br.ReadByte();
			if (version < VERSION_0 || version > VERSION_0)
				throw new VersionException(this, version);

			TableName = br.ReadString();
			var cnt = br.ReadInt32();
			// Each column is given its loop position, so Index matches list position after
			// loading.
			for (int i = 0; i < cnt; i++)
				Columns.Add(new DataColumnEx(i, br));

			// Sort and group list counts are stored in one byte each, so the two methods must keep
			// ReadByte and the byte cast in step.
			byte clmCnt = br.ReadByte();
			for (int i = 0; i < clmCnt; i++)
				SortByColumns.Add(new ColumnDescriptionEx(br));
			clmCnt = br.ReadByte();
			for (int i = 0; i < clmCnt; i++)
				GroupByColumns.Add(new ColumnDescriptionEx(br));

			cnt = br.ReadInt32();
			// Rows are read last because each row is built with this table, whose columns are
			// already loaded.
			for (int i = 0; i < cnt; i++)
				Rows.Add(new DataRowEx(this, br));
		}

		public override void SerializeOut(BinaryWriter bw)
		{
			base.SerializeOut(bw);

			bw.Write(VERSION_0);
			bw.WriteString(TableName);
			bw.Write(Columns.Count);

			foreach (var clm in Columns)
				clm.SerializeOut(bw);

			// The sort list is written before the group list, matching the read order in
			// SerializeIn.
			bw.Write((byte)SortByColumns.Count);
			foreach (var r in SortByColumns)
				r.SerializeOut(bw);
			bw.Write((byte)GroupByColumns.Count);
			foreach (var r in GroupByColumns)
				r.SerializeOut(bw);

			bw.Write(Rows.Count);
			foreach (var r in Rows)
			{
				// A failing row is logged and the exception rethrown, so the stream is left partly
				// written and the caller still sees the error.
				try
				{
					r.SerializeOut(bw);
				}
				catch (Exception ex)
				{
					Logger.Instance.Log(ex);
					throw;
				}
			}
		}
		
		/// <summary>
		/// Compares this table's columns with a bare column list, position by position; the counts
		/// must match too.
		/// </summary>
		public bool Equals(List<DataColumnEx> columns)
		{
			if (Columns.Count != columns.Count)
				return false;

			for (int i = 0; i < Columns.Count; i++)
			{
				if (!Columns[i].Equals((object)columns[i]))
					return false;
			}

			return true;
		}

		public DataColumnEx GetColumnFromKey(string key)
		{
			for (int i = 0; i < Columns.Count; i++)
			{
				var clm = Columns[i];
				if (clm.Key == key)
					return clm;
			}
			return null;
		}
		public DataColumnEx GetColumn(string columnName)
		{
			for (int i = 0; i < Columns.Count; i++)
			{
				var clm = Columns[i];
				if (clm.ColumnName == columnName)
					return clm;
			}
			return null;
		}
		/// <summary>
		/// Returns null for negative or too-large indexes instead of throwing.
		/// </summary>
		public DataColumnEx GetColumn(int index)
		{
			if (index < 0)
				return null;

			if (Columns.Count > index)
				return Columns[index];

			return null;
		}

		public int GetColumnIndex(string columnName)
		{
			for (int i = 0; i < Columns.Count; i++)
			{
				if (Columns[i].ColumnName == columnName)
					return i;
			}
			return -1;
		}
		public int GetColumnIndexFromKey(string key)
		{
			for (int i = 0; i < Columns.Count; i++)
			{
				if (Columns[i].Key == key)
					return i;
			}
			return -1;
		}

		public ColumnDescriptionEx GetSortByColumn(DataColumnEx clm)
		{
			if (clm != null)
			{
				foreach (var c in SortByColumns)
				{
					if (c.Key == clm.Key)
						return c;
				}
			}
			return null;
		}
		/// <summary>
		/// Searches table columns in column order, first by Key across all sort entries, and only
		/// if none match, by ColumnName; so the result is the earliest table column that matches
		/// any entry, not necessarily SortByColumns[0].
		/// </summary>
		public DataColumnEx GetSortByColumn()
		{
			foreach (var clm in Columns)
			{
				foreach (var c in SortByColumns)
				{
					if (clm.Key == c.Key)
						return clm;
				}
			}
			foreach (var clm in Columns)
			{
				foreach (var c in SortByColumns)
				{
					if (clm.ColumnName == c.ColumnName)
						return clm;
				}
			}
			return null;
		}

		public ColumnDescriptionEx GetGroupByColumnFromKey(string key)
		{
			foreach (var c in GroupByColumns)
			{
				if (c.Key == key)
					return c;
			}
			return null;
		}
		public DataColumnEx GetGroupByColumn()
		{
			foreach (var clm in Columns)
			{
				foreach (var c in GroupByColumns)
				{
					if (clm.Key == c.Key)
						return clm;
				}
			}
			foreach (var clm in Columns)
			{
				foreach (var c in GroupByColumns)
				{
					if (clm.ColumnName == c.ColumnName)
						return clm;
				}
			}
			return null;
		}



		/// <summary>
		/// With no sort entries the rows keep their order; one entry sorts by that key, and two or
		/// more use SortByThenBy.
		/// </summary>
		public void Sort()
		{
			if (SortByColumns.Count == 1)
			{
				var clmSort = SortByColumns[0];
				Sort(clmSort.Key, clmSort.SortDirection);
			}
			else if (SortByColumns.Count > 1)
				SortByThenBy();
		}
		/// <summary>
		/// Replaces Rows with the rows of every leaf table from GetDataTables, concatenated in
		/// group order; these are the new row objects built by the leaf copies, not the original
		/// instances.
		/// </summary>
		public void SortAndOrderByGroups()
		{
			var tables = GetDataTables();

			List<DataRowEx> rows = new List<DataRowEx>();
			foreach (var dt in tables)
				rows.AddRange(dt.Rows);
			Rows = rows;
		}
		/// <summary>
		/// An unknown key leaves Rows unchanged.
		/// </summary>
		public void Sort(string columnKey, ListSortDirection direction)
		{
			var column = GetColumnFromKey(columnKey);
			if (column == null)
				return;
			Sort(column, direction);
		}
		/// <summary>
		/// Nulls compare lower than any value, so in ascending order they come first and in
		/// descending order last; cells must hold values of exactly the type the column's DataType
		/// maps to, since the casts unbox.
		/// </summary>
		private void Sort(DataColumnEx column, ListSortDirection direction)
		{
			Rows.Sort((x, y) =>
			{
				var xObj = x.Cells[column.Index];
				var yObj = y.Cells[column.Index];

				// CompareNullable returns 0 both when both cells are null and when both are
				// non-null, so the typed comparison runs only for the second case.
				int res = CompareNullable(xObj, yObj);
				if (res == 0 && xObj != null && yObj != null)
				{
					// A DataType not listed here leaves res at 0, so such columns treat all
					// non-null values as equal.
					switch (column.DataType)
					{
						case DataTableDataTypes.String:
						case DataTableDataTypes.DropDown:
							res = string.Compare((string)xObj, (string)yObj);
							break;
						case DataTableDataTypes.Bool:
						case DataTableDataTypes.IsRunning:
							res = Compare((bool?)xObj, (bool?)yObj);
							break;
						case DataTableDataTypes.Byte:
						case DataTableDataTypes.Level:
						case DataTableDataTypes.Flag:
							res = Compare((byte?)xObj, (byte?)yObj);
							break;
						case DataTableDataTypes.Int16:
							res = Compare((short?)xObj, (short?)yObj);
							break;
						case DataTableDataTypes.Int32:
						case DataTableDataTypes.Percent:
						case DataTableDataTypes.Gauge:
						case DataTableDataTypes.EventId:
							res = Compare((int?)xObj, (int?)yObj);
							break;
						case DataTableDataTypes.Int64:
							res = Compare((long?)xObj, (long?)yObj);
							break;
						case DataTableDataTypes.UInt16:
							res = Compare((ushort?)xObj, (ushort?)yObj);
							break;
						case DataTableDataTypes.UInt32:
							res = Compare((uint?)xObj, (uint?)yObj);
							break;
						case DataTableDataTypes.UInt64:
						case DataTableDataTypes.FileSystemSize:
							res = Compare((ulong?)xObj, (ulong?)yObj);
							break;
						case DataTableDataTypes.DateTime:
							res = Compare((DateTime?)xObj, (DateTime?)yObj);
							break;
						case DataTableDataTypes.TimeSpan:
							res = Compare((TimeSpan?)xObj, (TimeSpan?)yObj);
							break;
						case DataTableDataTypes.Float:
							res = Compare((float?)xObj, (float?)yObj);
							break;
						case DataTableDataTypes.Double:
							res = Compare((double?)xObj, (double?)yObj);
							break;
						case DataTableDataTypes.Decimal:
							res = Compare((decimal?)xObj, (decimal?)yObj);
							break;
					}
				}

				// Negating the result reverses the order, including where nulls fall.
				if (direction == ListSortDirection.Descending)
					res = -res;
				return res;
			});
		}

		/// <summary>
		/// Compares column by column in list order and returns the first non-zero result, so later
		/// columns only break ties of earlier ones; each column uses its own direction.
		/// </summary>
		private void Sort(List<Tuple<DataColumnEx, ColumnDescriptionEx>> sortByClms)
		{
			Rows.Sort((x, y) =>
			{
				int res = 0;
				foreach (var item in sortByClms)
				{
					var column = item.Item1;
					var direction = item.Item2.SortDirection;
					var xObj = x.Cells[column.Index];
					var yObj = y.Cells[column.Index];

					res = CompareNullable(xObj, yObj);
					if (res == 0 && xObj != null && yObj != null)
					{
						switch (column.DataType)
						{
							case DataTableDataTypes.String:
							case DataTableDataTypes.DropDown:
								res = string.Compare((string)xObj, (string)yObj);
								break;
							case DataTableDataTypes.Bool:
							case DataTableDataTypes.IsRunning:
								res = Compare((bool?)xObj, (bool?)yObj);
								break;
							case DataTableDataTypes.Byte:
							case DataTableDataTypes.Level:
							case DataTableDataTypes.Flag:
								res = Compare((byte?)xObj, (byte?)yObj);
								break;
							case DataTableDataTypes.Int16:
								res = Compare((short?)xObj, (short?)yObj);
								break;
							case DataTableDataTypes.Int32:
							case DataTableDataTypes.Percent:
							case DataTableDataTypes.Gauge:
							case DataTableDataTypes.EventId:
								res = Compare((int?)xObj, (int?)yObj);
								break;
							case DataTableDataTypes.Int64:
								res = Compare((long?)xObj, (long?)yObj);
								break;
							case DataTableDataTypes.UInt16:
								res = Compare((ushort?)xObj, (ushort?)yObj);
								break;
							case DataTableDataTypes.UInt32:
								res = Compare((uint?)xObj, (uint?)yObj);
								break;
							case DataTableDataTypes.UInt64:
							case DataTableDataTypes.FileSystemSize:
								res = Compare((ulong?)xObj, (ulong?)yObj);
								break;
							case DataTableDataTypes.DateTime:
								res = Compare((DateTime?)xObj, (DateTime?)yObj);
								break;
							case DataTableDataTypes.TimeSpan:
								res = Compare((TimeSpan?)xObj, (TimeSpan?)yObj);
								break;
							case DataTableDataTypes.Float:
								res = Compare((float?)xObj, (float?)yObj);
								break;
							case DataTableDataTypes.Double:
								res = Compare((double?)xObj, (double?)yObj);
								break;
							case DataTableDataTypes.Decimal:
								res = Compare((decimal?)xObj, (decimal?)yObj);
								break;
						}
					}

					if (direction == ListSortDirection.Descending)
						res = -res;

					if (res != 0)
						return res;
				}
				return res;
			});
		}

		/// <summary>
		/// Sort entries whose key matches no table column are skipped, so they have no effect on
		/// the order.
		/// </summary>
		public void SortByThenBy()
		{
			List<Tuple<DataColumnEx, ColumnDescriptionEx>> sortBy = new List<Tuple<DataColumnEx, ColumnDescriptionEx>>();
			foreach (var cd in SortByColumns)
			{
				var dtCol = GetColumnFromKey(cd.Key);
				if (dtCol != null)
					sortBy.Add(new Tuple<DataColumnEx, ColumnDescriptionEx>(dtCol, cd));
			}
			Sort(sortBy);
		}

		/// <summary>
		/// Only orders null against non-null; two non-null values give 0 here and are compared by
		/// the typed helpers.
		/// </summary>
		private int CompareNullable(object x, object y)
		{
			if (x == null && y == null)
				return 0;
			if (x == null && y != null)
				return -1;
			if (x != null && y == null)
				return 1;

			return 0;
		}
		/// <summary>
		/// Callers reach these only when both values are non-null, so the cast of x cannot fail on
		/// null.
		/// </summary>
		private int Compare(bool? x, bool? y) { return ((bool)x).CompareTo(y); }
		private int Compare(byte? x, byte? y) { return ((byte)x).CompareTo(y); }
		private int Compare(short? x, short? y) { return ((short)x).CompareTo(y); }
		private int Compare(int? x, int? y) { return ((int)x).CompareTo(y); }
		private int Compare(long? x, long? y) { return ((long)x).CompareTo(y); }
		private int Compare(ushort? x, ushort? y) { return ((ushort)x).CompareTo(y); }
		private int Compare(uint? x, uint? y) { return ((uint)x).CompareTo(y); }
		private int Compare(ulong? x, ulong? y) { return ((ulong)x).CompareTo(y); }
		private int Compare(DateTime? x, DateTime? y) { return ((DateTime)x).CompareTo(y); }
		private int Compare(TimeSpan? x, TimeSpan? y) { return ((TimeSpan)x).CompareTo(y); }
		private int Compare(float? x, float? y) { return ((float)x).CompareTo(y); }
		private int Compare(double? x, double? y) { return ((double)x).CompareTo(y); }
		private int Compare(decimal? x, decimal? y) { return ((decimal)x).CompareTo(y); }

		/// <summary>
		/// One group produced by GroupBy: its display name and the rows sharing that cell value.
		/// </summary>
		public class DataTableGroup
		{
			public string GroupName { get; set; }
			public IEnumerable<DataRowEx> Rows { get; set; }
		}
		/// <summary>
		/// Runs lazily when enumerated. An unknown key yields one group named after the table with
		/// all rows; otherwise groups follow the first appearance of each cell value in Rows, named
		/// through the column's ValueToString.
		/// </summary>
		public IEnumerable<DataTableGroup> GroupBy(string key)
		{
			var column = GetColumnFromKey(key);
			if (column == null)
			{
				yield return new DataTableGroup()
				{
					GroupName = TableName,
					Rows = Rows.AsEnumerable()
				};
			}
			else
			{
				var groups = Rows.GroupBy(i => i.Cells[column.Index]);
				foreach (var group in groups)
				{
					var name = column.ValueToString(group.Key);
					yield return new DataTableGroup()
					{
						GroupName = name,
						Rows = group.AsEnumerable()
					};
				}
			}
		}

		/// <summary>
		/// The new table shares this table's column objects, and AddColumn resets each one's Index
		/// to its position; rows are rebuilt from the given rows' cells.
		/// </summary>
		public DataTableEx CopyToDataTable(string tableName, IEnumerable<DataRowEx> rows)
		{
			var res = new DataTableEx(tableName);
			foreach (var clm in Columns)
				res.AddColumn(clm);
			foreach (var r in rows)
				res.AddRow(r.Cells);
			return res;
		}

		/// <summary>
		/// Reads the first sort entry's key. Setting it clears all sort entries and adds one
		/// ascending entry for the column with that key; an unknown key or null leaves the list
		/// empty.
		/// </summary>
		public string SortByColumn
		{
			get
			{
				foreach (var c in SortByColumns)
					return c.Key;
				return null;
			}
			set
			{
				SortByColumns.Clear();
				if (value == null)
					return;

				foreach (var clm in Columns)
				{
					if (clm.Key == value)
					{
						SortByColumns.Add(new ColumnDescriptionEx(clm.Key, clm.ColumnName, ListSortDirection.Ascending, false));
						break;
					}
				}
			}
		}
		/// <summary>
		/// Only the first sort entry is read or changed; with no entries the getter reports
		/// Ascending and the setter does nothing.
		/// </summary>
		public ListSortDirection SortDirection
		{
			get
			{
				foreach (var d in SortByColumns)
					return d.SortDirection;
				return ListSortDirection.Ascending;
			}
			set
			{
				foreach (var d in SortByColumns)
				{
					d.SortDirection = value;
					break;
				}
			}
		}



		/// <summary>
		/// Same pattern as SortByColumn, but for the group list: null or an unknown key leaves
		/// GroupByColumns empty.
		/// </summary>
		public string GroupByColumn
		{
			get
			{
				foreach (var c in GroupByColumns)
					return c.Key;
				return null;
			}
			set
			{
				GroupByColumns.Clear();
				if (value == null)
					return;

				foreach (var clm in Columns)
				{
					if (clm.Key == value)
					{
						GroupByColumns.Add(new ColumnDescriptionEx(clm.Key, clm.ColumnName, ListSortDirection.Ascending, false));
						break;
					}
				}
			}
		}
		/// <summary>
		/// Adds the description to both lists as the same instance. The loop finds the sort
		/// position of the last group column found in order; with SortByColumns [X, A] and
		/// GroupByColumns [A], adding C gives index 1 and SortByColumns [X, C, A].
		/// </summary>
		public void AddGroupByColumn(string columnName, ListSortDirection direction = ListSortDirection.Ascending, bool sortByCount = false)
		{
			if (ContainsGroupByColumn(columnName))
				return;

			var clm = GetColumn(columnName);
			if (clm == null)
				return;

			var cd = new ColumnDescriptionEx(clm.Key, clm.ColumnName, direction, sortByCount);
			GroupByColumns.Add(cd);

			int index = 0;
			for (int i = 0; i < GroupByColumns.Count; i++)
			{
				for (int j = index; j < SortByColumns.Count; j++)
				{
					if (SortByColumns[j].Key == GroupByColumns[i].Key)
					{
						index = j;
						break;
					}
				}
			}
			SortByColumns.Insert(index, cd);
		}
		/// <summary>
		/// Same placement rule as AddGroupByColumn, looking the column up by key instead of by
		/// name.
		/// </summary>
		public void AddGroupByColumnFromKey(string key, ListSortDirection direction, bool sortByCount = false)
		{
			if (ContainsGroupByColumnFromKey(key))
				return;

			var clm = GetColumnFromKey(key);
			if (clm == null)
				return;

			var cd = new ColumnDescriptionEx(clm.Key, clm.ColumnName, direction, sortByCount);
			GroupByColumns.Add(cd);

			int index = 0;
			for (int i = 0; i < GroupByColumns.Count; i++)
			{
				for (int j = index; j < SortByColumns.Count; j++)
				{
					if (SortByColumns[j].Key == GroupByColumns[i].Key)
					{
						index = j;
						break;
					}
				}
			}
			SortByColumns.Insert(index, cd);
		}

		public bool ContainsGroupByColumn(string columnName)
		{
			foreach (var c in GroupByColumns)
			{
				if (c.ColumnName == columnName)
					return true;
			}
			return false;
		}
		public bool ContainsGroupByColumnFromKey(string key)
		{
			foreach (var c in GroupByColumns)
			{
				if (c.Key == key)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Appends to the end of the sort list, so it becomes the lowest-priority tie breaker;
		/// duplicates by name and unknown names are ignored.
		/// </summary>
		public void AddSortByColumn(string columnName, ListSortDirection direction)
		{
			if (ContainsSortByColumn(columnName))
				return;

			var clm = GetColumn(columnName);
			if (clm == null)
				return;

			SortByColumns.Add(new ColumnDescriptionEx(clm.Key, clm.ColumnName, direction, false));
		}
		public void AddSortByColumnFromKey(string key, ListSortDirection direction)
		{
			if (ContainsSortByColumnFromKey(key))
				return;

			var clm = GetColumnFromKey(key);
			if (clm == null)
				return;

			SortByColumns.Add(new ColumnDescriptionEx(clm.Key, clm.ColumnName, direction, false));
		}

		/// <summary>
		/// Removes only the first entry with this name; the break also avoids changing the list
		/// while iterating it.
		/// </summary>
		public void RemoveSortByColumn(string columnName)
		{
			foreach (var d in SortByColumns)
			{
				if (d.ColumnName == columnName)
				{
					SortByColumns.Remove(d);
					break;
				}
			}
		}

		public bool ContainsSortByColumn(string columnName)
		{
			foreach (var c in SortByColumns)
			{
				if (c.ColumnName == columnName)
					return true;
			}
			return false;
		}
		public bool ContainsSortByColumnFromKey(string key)
		{
			foreach (var c in SortByColumns)
			{
				if (c.Key == key)
					return true;
			}
			return false;
		}
		/// <summary>
		/// Removes the first matching group entry and the first matching sort entry, so a column
		/// added by AddGroupByColumn leaves both lists.
		/// </summary>
		public void RemoveGroupAndSortDescriptions(string columnName)
		{
			foreach (var d in GroupByColumns)
			{
				if (d.ColumnName == columnName)
				{
					GroupByColumns.Remove(d);
					break;
				}
			}
			RemoveSortByColumn(columnName);
		}


		/// <summary>
		/// Compares only column count, row count and each column's DataType; cell values and column
		/// names are not checked.
		/// </summary>
		public bool EqualsColumnsAndRows(DataTableEx dt)
		{
			if (dt == this)
				return true;

			if (dt.Columns.Count != Columns.Count)
				return false;
			if (dt.Rows.Count != Rows.Count)
				return false;

			for (int i = 0; i < dt.Columns.Count; i++)
				if (dt.Columns[i].DataType != Columns[i].DataType)
					return false;

			return true;
		}


		/// <summary>
		/// Appends the formatted row count to each leaf name, so a leaf named Sales | East with 12
		/// rows becomes Sales | East | 12.
		/// </summary>
		public IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
		{
			foreach (var dt in GetDataTables(this, isHtml))
			{
				dt.TableName += " | " + dt.Rows.Count().ToIntegerString();
				yield return dt;
			}
		}
		/// <summary>
		/// Recursive: with no group columns the given table is sorted in place and a copy with its
		/// rows is yielded; otherwise each group becomes a child table that is split again by its
		/// remaining group columns.
		/// </summary>
		public IEnumerable<DataTableEx> GetDataTables(DataTableEx dt, bool isHtml = false)
		{
			if (dt.GroupByColumns.Count == 0)
			{
				dt.Sort();
				yield return new DataTableEx(dt, true);
				yield break;
			}

			// Only the first group entry is used at this level; CreateDataTableFromGroup passes
			// the rest to the child.
			var groupByClm = dt.GroupByColumns[0];
			var clm = dt.GetColumnFromKey(groupByClm.Key);

			IOrderedEnumerable<IGrouping<object, DataRowEx>> groups = null;
			switch (groupByClm.SortDirection)
			{
				case ListSortDirection.Ascending:
					{
						groups = dt.Rows.GroupBy(i => i.Cells[clm.Index]).OrderBy(i => i.Key);
						break;
					}
				case ListSortDirection.Descending:
					{
						groups = dt.Rows.GroupBy(i => i.Cells[clm.Index]).OrderByDescending(i => i.Key);
						break;
					}
				default:
					yield return new DataTableEx(dt, true);
					break;
			}
			// OrderBy on an already ordered sequence makes the row count the primary order; LINQ
			// ordering is stable, so groups with equal counts keep their key order.
			if (groupByClm.SortByCount)
			{
				switch (groupByClm.SortDirection)
				{
					case ListSortDirection.Ascending:
						{
							groups = groups.OrderBy(i => i.Count());
							break;
						}
					case ListSortDirection.Descending:
						{
							groups = groups.OrderByDescending(i => i.Count());
							break;
						}
				}
			}


			foreach (var group in groups)
			{
				var res = CreateDataTableFromGroup(dt, group);

				foreach (var r in GetDataTables(res, isHtml))
					yield return r;
			}
		}
		/// <summary>
		/// Child tables are named from the parent's ToString, which is TableName, plus the group
		/// value, and receive the parent's group and sort lists minus their first entries.
		/// </summary>
		private DataTableEx CreateDataTableFromGroup(DataTableEx parentDT, IGrouping<object, DataRowEx> group)
		{
			var dataTable = new DataTableEx(string.Format("{0} | {1}", parentDT, group.Key)) { ExtendedProperties = parentDT.ExtendedProperties };

			// The column objects are shared with the parent, not copied.
			foreach (var clm in parentDT.Columns)
				dataTable.AddColumn(clm);
			for (int i = 1; i < parentDT.GroupByColumns.Count; i++)
				dataTable.GroupByColumns.Add(parentDT.GroupByColumns[i]);
			for (int i = 1; i < parentDT.SortByColumns.Count; i++)
				dataTable.SortByColumns.Add(parentDT.SortByColumns[i]);

			// Rows are added as the parent's instances, then sorted by the child's remaining sort
			// entries.
			foreach (var row in group)
				dataTable.AddRow(row);
			dataTable.Sort();

			return dataTable;
		}

		/// <summary>
		/// Returns null for a table with no rows. Only columns whose DataType passes IsText appear,
		/// and the same filter picks the cells, so headers and cells stay aligned.
		/// </summary>
		public string ToAsciiTable()
		{
			if (Rows.Count <= 0)
				return null;

			StringBuilder sb = new StringBuilder();
			sb.AppendLine(TableName);

			AsciiTable tab = new AsciiTable(true);
			foreach (var clm in Columns)
			{
				if (clm.DataType.IsText())
					tab.AddColumn(clm.ColumnName);
			}
			foreach (var row in Rows)
			{
				List<string> cells = new List<string>();
				for (int i = 0; i < Columns.Count; i++)
				{
					if (Columns[i].DataType.IsText())
					{
						// A FileSystemSize cell holding a ulong is shown through
						// ToFileSystemString; any other value uses ToString, and a null cell gives
						// a null string.
						if (Columns[i].DataType == DataTableDataTypes.FileSystemSize)
						{
							if (row[i] is ulong val)
								cells.Add(val.ToFileSystemString());
							else
								cells.Add(row[i]?.ToString());
						}
						else
							cells.Add(row[i]?.ToString());
					}
				}
				tab.AddRow(cells.ToArray());
			}
			sb.AppendLine(tab.Generate());
			return sb.ToString();
		}

		public override string ToString() { return TableName; }

		public T[] SelectDistict<T>(DataColumnEx column)
		{
			return SelectDistict<T>(column.Index);
		}
		/// <summary>
		/// Collects the distinct cells at this index that are of type T; nulls and cells of other
		/// types are skipped, and the array order follows the HashSet, not the rows.
		/// </summary>
		public T[] SelectDistict<T>(int index)
		{
			HashSet<T> res = new HashSet<T>();
			for (int k = 0; k < Rows.Count; k++)
			{
				var obj = Rows[k].Cells[index];
				if (obj is T outValue)
				{
					if (!res.Contains(outValue))
						res.Add(outValue);
				}
			}
			return res.ToArray();
		}
	}
}
