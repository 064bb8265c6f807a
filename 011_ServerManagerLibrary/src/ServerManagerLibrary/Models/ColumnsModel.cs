using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The columns that entries of a log are split into.
    /// </summary>
    [Serializable]
    public class ColumnsModel : BaseModel, IEnumerable<ColumnModel>
    {
        public ListModel<ColumnModel> Columns { get; set; } = new ListModel<ColumnModel>();
        /// <summary>The key of the column a table is sorted by (null: unsorted), and the direction.</summary>
        public string SortByColumn { get; set; }
        public System.ComponentModel.ListSortDirection SortDirection { get; set; }
        /// <summary>The key of the column a table is grouped by (null: not grouped).</summary>
        public string GroupByColumn { get; set; }

        public ColumnsModel() { }
        public ColumnsModel(BinaryReader br) : base(br) { }

        public ColumnsModel(IEnumerable<ColumnModel> columns)
        {
            Columns = new ListModel<ColumnModel>(columns);
        }

        public IEnumerator<ColumnModel> GetEnumerator()
        {
            return Columns.Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The column with that key (a regular expression group name), or null.
        /// </summary>
        public ColumnModel GetFromKey(string key)
        {
            return Columns.Items.FirstOrDefault(i => i.Key == key);
        }

        public bool ContainsKey(string key) => GetFromKey(key) != null;

        public bool ContainsGroupByKey(string key) => GroupByColumn == key;

        /// <summary>Adds the columns, the sort column and the group-by column to the (empty) table.</summary>
        public void CopyDataTableDefinition(XPlatformShared.Data.DataTableEx dt)
        {
            foreach (ColumnModel column in Columns.Items)
                dt.AddColumn(column.Key, column.Name ?? column.Key, column.DataType, column.Enabled);
            if (SortByColumn != null)
                dt.SortByColumns.Add(new XPlatformShared.ColumnDescriptionEx(SortByColumn, GetFromKey(SortByColumn)?.Name ?? SortByColumn, SortDirection));
            if (GroupByColumn != null)
                dt.GroupByColumns.Add(new XPlatformShared.ColumnDescriptionEx(GroupByColumn, GetFromKey(GroupByColumn)?.Name ?? GroupByColumn, System.ComponentModel.ListSortDirection.Ascending));
        }

        /// <summary>
        /// The column with that name (its heading), or null.
        /// </summary>
        public ColumnModel GetFromName(string name)
        {
            return Columns.Items.FirstOrDefault(i => i.Name == name);
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Columns = new ListModel<ColumnModel>(br);
            SortByColumn = br.ReadBoolean() ? br.ReadString() : null;
            SortDirection = (System.ComponentModel.ListSortDirection)br.ReadByte();
            GroupByColumn = br.ReadBoolean() ? br.ReadString() : null;
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            Columns.SerializeOut(bw);
            bw.Write(SortByColumn != null);
            if (SortByColumn != null)
                bw.Write(SortByColumn);
            bw.Write((byte)SortDirection);
            bw.Write(GroupByColumn != null);
            if (GroupByColumn != null)
                bw.Write(GroupByColumn);
        }
    }
}
