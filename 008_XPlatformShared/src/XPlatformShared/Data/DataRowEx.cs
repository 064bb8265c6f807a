/*
 * Holds one row of a DataTableEx as a list of boxed cell values and moves it to and from a binary
 * stream. SerializeIn and SerializeOut both walk the cells by index. Each picks its read or write
 * call from the DataType of the column at the same index in the owning table. So the table must be
 * set, with its columns in the same order and types as when the row was written, before any read
 * or write. The stream layout is the base class data, then Id, then the cell count, then each
 * cell. Equals and GetHashCode look only at the cell values in order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace XPlatformShared.Data
{
    public class DataRowEx : BaseExtendedProperties
    {
        /// <summary>
        /// Set only by the constructors; every column lookup in SerializeIn and SerializeOut goes
        /// through this table.
        /// </summary>
        public DataTableEx DataTable { get; private set; }
        public int Id { get; set; }
        /// <summary>
        /// Starts empty but can be replaced, even with null, which is why Equals and GetHashCode
        /// test for a null list; index i holds the value for column i of DataTable.
        /// </summary>
        public List<object> Cells { get; set; } = new List<object>();

        // Constructor
        public DataRowEx(DataTableEx dataTable)
        {
            this.DataTable = dataTable;
        }

        /// <summary>
        /// DataTable is assigned before SerializeIn runs because reading each cell needs the
        /// table's column types.
        /// </summary>
        public DataRowEx(DataTableEx dataTable, BinaryReader br)
        {
            this.DataTable = dataTable;
            this.SerializeIn(br);
        }

        /// <summary>
        /// Builds a new Cells list holding the same cell objects as the source row, so adding or
        /// removing cells on one row later does not change the other; Id is not carried over and
        /// stays 0.
        /// </summary>
        public DataRowEx(DataTableEx dataTable, DataRowEx row)
        {
            this.DataTable = dataTable;
            this.ExtendedProperties = row.ExtendedProperties;
            this.Cells.AddRange(row.Cells);
        }

        /// <summary>
        /// Cells are taken in the order given, one per column by index; nothing checks them against
        /// the table's column count or types.
        /// </summary>
        public DataRowEx(DataTableEx dataTable, IEnumerable<object> cells)
        {
            this.DataTable = dataTable;
            this.Cells.AddRange(cells);
        }

        // Methods
        public void Add(object value)
        {
            this.Cells.Add(value);
        }

        /// <summary>
        /// Reads out of range give null, so a missing cell and a null cell look the same. Writes
        /// out of range are ignored and never grow the list, so new cells must go through Add.
        /// Example: with 3 cells, this[3] returns null and this[3] = x does nothing.
        /// </summary>
        public object this[int i]
        {
            get
            {
                if (i < 0)
                {
                    return null;
                }
                if (this.Cells.Count > i)
                {
                    return this.Cells[i];
                }
                return null;
            }
            set
            {
                if (i < 0)
                {
                    return;
                }
                if (this.Cells.Count > i)
                {
                    this.Cells[i] = value;
                }
            }
        }

        /// <summary>
        /// Must read fields in exactly the order SerializeOut wrote them: base data, Id, count,
        /// then one value per cell. Cells are appended, so it expects an empty Cells list, as the
        /// reading constructor provides.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            this.Id = br.ReadInt32();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                // The column at the same index decides how many bytes this cell takes, so a column
                // list that differs from the writer's in order or type misreads every later cell.
                DataColumnEx column = this.DataTable.Columns[i];
                if (column != null)
                {
                    switch (column.DataType)
                    {
                        case DataTableDataTypes.String:
                        case DataTableDataTypes.DropDown:
                            this.Cells.Add(br.ReadString());
                            break;
                        case DataTableDataTypes.Bool:
                            this.Cells.Add(br.ReadNullableBool());
                            break;
                        case DataTableDataTypes.Byte:
                            this.Cells.Add(br.ReadNullableByte());
                            break;
                        case DataTableDataTypes.Int16:
                            this.Cells.Add(br.ReadNullableInt16());
                            break;
                        case DataTableDataTypes.Int32:
                            this.Cells.Add(br.ReadNullableInt32());
                            break;
                        case DataTableDataTypes.Int64:
                            this.Cells.Add(br.ReadNullableInt64());
                            break;
                        case DataTableDataTypes.UInt16:
                            this.Cells.Add(br.ReadNullableUInt16());
                            break;
                        case DataTableDataTypes.UInt32:
                            this.Cells.Add(br.ReadNullableUInt32());
                            break;
                        case DataTableDataTypes.UInt64:
                            this.Cells.Add(br.ReadNullableUInt64());
                            break;
                        case DataTableDataTypes.DateTime:
                            this.Cells.Add(br.ReadNullableDateTime());
                            break;
                        case DataTableDataTypes.TimeSpan:
                            this.Cells.Add(br.ReadNullableTimeSpan());
                            break;
                        case DataTableDataTypes.Float:
                            this.Cells.Add(br.ReadNullableFloat());
                            break;
                        case DataTableDataTypes.Double:
                            this.Cells.Add(br.ReadNullableDouble());
                            break;
                        case DataTableDataTypes.Decimal:
                            this.Cells.Add(br.ReadNullableDecimal());
                            break;

                        // Level and Flag are written as one byte with no null marker, so a null
                        // cell written by SerializeOut comes back as the enum value for 0, not as
                        // null.
                        case DataTableDataTypes.Level:
                            this.Cells.Add((Level)br.ReadByte());
                            break;

                        case DataTableDataTypes.Flag:
                            this.Cells.Add((FlagTypes)br.ReadByte());
                            break;

                        // These three types hold int values and are read the same way as Int32
                        // columns.
                        case DataTableDataTypes.Percent:
                        case DataTableDataTypes.Gauge:
                        case DataTableDataTypes.EventId:
                            this.Cells.Add(br.ReadNullableInt32());
                            break;

                        case DataTableDataTypes.FileSystemSize:
                            this.Cells.Add(br.ReadNullableUInt64());
                            break;

                        case DataTableDataTypes.IsRunning:
                            this.Cells.Add(br.ReadNullableBool());
                            break;

                        case DataTableDataTypes.ISerializable:
                            this.Cells.Add(br.ReadNullableSerializable());
                            break;

                        // A column type that SerializeOut does not write (an image, ...) is read as
                        // an empty cell, so the later cells keep their column's index.
                        default:
                            this.Cells.Add(null);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The count written comes from Cells, not from the table's column count, and SerializeIn
        /// reads back exactly that many cells.
        /// </summary>
        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(this.Id);
            bw.Write(this.Cells.Count);
            for (int i = 0; i < this.Cells.Count; i++)
            {
                DataColumnEx column = this.DataTable.Columns[i];
                if (column != null)
                {
                    object cell = this.Cells[i];
                    // The casts below throw when the boxed value is not exactly the column's type,
                    // because unboxing needs the exact type. For example, a boxed int in an Int64
                    // column fails the (Int64?) cast.
                    try
                    {
                        switch (column.DataType)
                        {
                            case DataTableDataTypes.String:
                            case DataTableDataTypes.DropDown:
                                bw.WriteString((string)cell);
                                break;
                            case DataTableDataTypes.Bool:
                                bw.Write((bool?)cell);
                                break;
                            case DataTableDataTypes.Byte:
                                bw.Write((byte?)cell);
                                break;
                            case DataTableDataTypes.Int16:
                                bw.Write((Int16?)cell);
                                break;
                            case DataTableDataTypes.Int32:
                                bw.Write((Int32?)cell);
                                break;
                            case DataTableDataTypes.Int64:
                                bw.Write((Int64?)cell);
                                break;
                            case DataTableDataTypes.UInt16:
                                bw.Write((UInt16?)cell);
                                break;
                            case DataTableDataTypes.UInt32:
                                bw.Write((UInt32?)cell);
                                break;
                            case DataTableDataTypes.UInt64:
                                bw.Write((UInt64?)cell);
                                break;
                            case DataTableDataTypes.DateTime:
                                bw.Write((DateTime?)cell);
                                break;
                            case DataTableDataTypes.TimeSpan:
                                bw.Write((TimeSpan?)cell);
                                break;
                            case DataTableDataTypes.Float:
                                bw.Write((float?)cell);
                                break;
                            case DataTableDataTypes.Double:
                                bw.Write((double?)cell);
                                break;
                            case DataTableDataTypes.Decimal:
                                bw.Write((Decimal?)cell);
                                break;

                            case DataTableDataTypes.Level:
                            case DataTableDataTypes.Flag:
                                // (byte)cell unboxes, so the boxed value must be a byte or an enum
                                // whose underlying type is byte; a null cell is written as 0.
                                bw.Write(cell == null ? (byte)0 : (byte)cell);
                                break;

                            case DataTableDataTypes.Percent:
                            case DataTableDataTypes.Gauge:
                            case DataTableDataTypes.EventId:
                                bw.Write((int?)cell);
                                break;

                            case DataTableDataTypes.FileSystemSize:
                                bw.Write((ulong?)cell);
                                break;

                            case DataTableDataTypes.IsRunning:
                                bw.Write((bool?)cell);
                                break;

                            case DataTableDataTypes.ISerializable:
                                bw.WriteNullableSerializable((Protocols.ISerializable)cell);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Rethrows with the table name, column name, column type and the cell's
                        // runtime type added to the message, so the failing cell can be found; the
                        // original exception is not attached as the inner exception.
                        throw new Exception((ex.Message ?? "").AppendKvps(
                            new Dictionary<string, object>()
                            {
                                { "Table", DataTable.TableName },
                                { "Column", column.ColumnName },
                                { "Data Type", column.DataType },
                                { "Actual Type", cell != null ? cell.GetType().Name : "null" },
                            }));
                    }
                }
            }
        }

        /// <summary>
        /// Compares only the cell values, position by position; Id, DataTable and extended
        /// properties are ignored, so rows from different tables with the same values are equal.
        /// Object.Equals treats two null cells as equal but a boxed int 5 and a boxed long 5 as
        /// different.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (Object.ReferenceEquals(obj, this))
            {
                return true;
            }
            DataRowEx row = obj as DataRowEx;
            if (row == null)
            {
                return false;
            }
            if (this.Cells == null && row.Cells != null)
            {
                return false;
            }
            if (this.Cells != null && row.Cells == null)
            {
                return false;
            }
            if (this.Cells != null && row.Cells != null)
            {
                if (this.Cells.Count != row.Cells.Count)
                {
                    return false;
                }
                for (int i = 0; i < this.Cells.Count; i++)
                {
                    if (!Object.Equals(this.Cells[i], row.Cells[i]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The hash comes from the cells in order, so two rows that are Equal have the same hash;
        /// a row used as a dictionary or set key must not have its cells changed while it is one.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            if (this.Cells != null)
            {
                foreach (object cell in this.Cells)
                {
                    // Example: cells [1, null] give 17*31+1 = 528, then 528*31+0 = 16368;
                    // unchecked lets the value wrap on overflow instead of throwing.
                    hash = unchecked(hash * 31 + (cell == null ? 0 : cell.GetHashCode()));
                }
            }
            return hash;
        }

        public override string ToString()
        {
            // string.Join writes null cells as empty text, so cells 1, null and "a" give "1, , a".
            return string.Join(", ", this.Cells) ?? "";
        }
    }
}
