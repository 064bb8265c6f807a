/*
 * A serializable description of a sorted column: a key, a display name, a sort direction and
 * whether sorting is by count. The stream starts with a version byte. SerializeOut always writes
 * version 1, while SerializeIn accepts version 0 or 1 and throws VersionException for anything
 * else. The sort direction travels as a single byte cast to ListSortDirection.
 */
using System.ComponentModel;
using System.IO;

namespace XPlatformShared
{

    public class ColumnDescriptionEx : Protocols.ISerializable
    {
        private const byte VERSION_0 = 0x00;
        private const byte VERSION_1 = 0x01;

        public string Key { get; set; }
        public string ColumnName { get; set; }
        public ListSortDirection SortDirection { get; set; }
        public bool SortByCount { get; set; }

        public ColumnDescriptionEx() { }
        public ColumnDescriptionEx(BinaryReader br)
        {
            SerializeIn(br);
        }
        public ColumnDescriptionEx(string key, string name, ListSortDirection sortDirection, bool sortByCount = false)
        {
            Key = key;
            ColumnName = name;
            SortDirection = sortDirection;
            SortByCount = sortByCount;
        }

        public ColumnDescriptionEx(ColumnDescriptionEx model)
        {
            Key= model.Key;
            ColumnName = model.ColumnName;
            SortDirection = model.SortDirection;
            SortByCount = model.SortByCount;
        }

        public void SerializeIn(BinaryReader br)
        {
            byte version = br.ReadByte();
            switch (version)
            {
                case VERSION_0:
                case VERSION_1:
                    break;
                default:
                    throw new VersionException(this, version);
            }

            //version 0
            Key = br.ReadString();
            ColumnName = br.ReadString();
            SortDirection = (ListSortDirection)br.ReadByte();

            // A version 0 stream ends after the sort direction, so SortByCount keeps the value it
            // already had, which is false on an object built by the stream constructor.
            if (version > VERSION_0)
            {
                SortByCount = br.ReadBoolean();
            }
        }

        public void SerializeOut(BinaryWriter bw)
        {
            bw.Write(VERSION_1);

            //version 0
            bw.WriteString(Key);
            bw.WriteString(ColumnName);
            bw.Write((byte)SortDirection);

            //version 1
            bw.Write(SortByCount);
        }
    }
}
