using System;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The columns that entries of a log are split into.
    /// </summary>
    [Serializable]
    public class ColumnsModel : BaseModel
    {
        public ListModel<ColumnModel> Columns { get; set; } = new ListModel<ColumnModel>();

        public ColumnsModel() { }
        public ColumnsModel(BinaryReader br) : base(br) { }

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
