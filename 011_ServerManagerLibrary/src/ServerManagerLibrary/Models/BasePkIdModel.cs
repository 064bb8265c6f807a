using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A model stored under a numeric id; 0 means not stored yet.
    /// </summary>
    [Serializable]
    public abstract class BasePkIdModel : BaseModel
    {
        public uint Id { get; set; }

        protected BasePkIdModel()
        {
        }

        protected BasePkIdModel(BinaryReader br) : base(br)
        {
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Id = br.ReadUInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Id);
        }
    }

    /// <summary>
    /// A stored model with a name, shown by its name.
    /// </summary>
    [Serializable]
    public abstract class BasePkNameModel : BasePkIdModel
    {
        public string Name { get; set; }

        protected BasePkNameModel()
        {
        }

        protected BasePkNameModel(BinaryReader br) : base(br)
        {
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Name = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
