using ServerManager.Lib.Filters.Complex;
using BaseCriteria = ServerManager.Lib.Filters.Complex.BaseCriteria;
using ServerManagerLibrary;
using System.IO;

namespace ServerManager.Lib.DirectoryServices.Filters
{
    /// <summary>
    /// A test on one directory attribute. After the common header come the attribute name, its
    /// data type, the operand and flags, then one value in the shape the data type names: text for
    /// strings and numbers, a flag for booleans, ticks for dates.
    /// </summary>
    public class Criteria : BaseCriteria
    {
        public string Attribute;
        public DataTypes DataType;
        public string Operand;
        public bool MatchCase;
        public bool UseRegEx;
        public string StringValue;
        public bool BoolValue;
        public long DateTimeValue;

        public Criteria(BaseCriteriaGroup parent, BinaryReader br) : base(parent, br)
        {
            Attribute = br.ReadString();
            DataType = (DataTypes)br.ReadByte();
            Operand = br.ReadString();
            MatchCase = br.ReadBoolean();
            UseRegEx = br.ReadBoolean();

            switch (DataType)
            {
                case DataTypes.Bool:
                    BoolValue = br.ReadBoolean();
                    break;
                case DataTypes.DateTime:
                    DateTimeValue = br.ReadInt64();
                    break;
                default:
                    StringValue = br.ReadString();
                    break;
            }
        }
    }
}
