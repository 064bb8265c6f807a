using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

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

        /// <summary>
        /// The name, or when another item has it, the name followed by the first free number:
        /// "Primary", "Primary (2)", "Primary (3)"...
        /// </summary>
        public static string GetNextAvailableName<T>(IEnumerable<T> items, string name) where T : BasePkNameModel
        {
            var names = new HashSet<string>(items.Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
            if (!names.Contains(name))
                return name;
            for (int i = 2; ; i++)
            {
                string candidate = name + " (" + i + ")";
                if (!names.Contains(candidate))
                    return candidate;
            }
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
