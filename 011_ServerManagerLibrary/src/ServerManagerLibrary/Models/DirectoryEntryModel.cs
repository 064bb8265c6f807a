using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// An entry of a directory service (an organizational unit, a computer, ...): the service it is
    /// in, its LDAP path and its name. Parent is the name of the entry above it, once picked.
    /// </summary>
    [Serializable]
    public class DirectoryEntryModel : BaseModel
    {
        public uint DirectoryServiceId { get; set; }

        public string Path { get; set; }

        public string Name { get; set; }

        public ObjectTypes Type { get; set; }

        public string Parent { get; set; }

        public DirectoryEntryModel() { }
        public DirectoryEntryModel(BinaryReader br) : base(br) { }

        public DirectoryEntryModel(uint directoryServiceId, string path, string name, ObjectTypes type)
        {
            DirectoryServiceId = directoryServiceId;
            Path = path;
            Name = name;
            Type = type;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DirectoryServiceId = br.ReadUInt32();
            Path = br.ReadString();
            Name = br.ReadString();
            Type = (ObjectTypes)br.ReadByte();
            Parent = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(DirectoryServiceId);
            bw.WriteString(Path);
            bw.WriteString(Name);
            bw.Write((byte)Type);
            bw.WriteString(Parent);
        }
    }
}
