/*
 * Describes one column of a delimited text log by name, index and data type, read with no version
 * byte.
 */
using ServerManagerLibrary;
using System.IO;

namespace ServerManager.Lib.Logs.TextLogs.Filters
{
    public class ColumnFilterCfg : Cfgs.BaseCfg
    {
        string name;
        TableColumnDataTypes dataType;
        byte index;

        public ColumnFilterCfg(BinaryReader br)
        {
            // The stream order is name, index, then data type, which differs from the field
            // declaration order.
            name = br.ReadString();
            index = br.ReadByte();
            dataType = (TableColumnDataTypes)br.ReadByte();
        }

        public string Name
        {
            get
            {
                return name;
            }
        }
        public byte Index
        {
            get
            {
                return index;
            }
        }
        public TableColumnDataTypes DataType
        {
            get
            {
                return dataType;
            }
        }
    }
}
