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

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Columns = new ListModel<ColumnModel>(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            Columns.SerializeOut(bw);
        }
    }
}
