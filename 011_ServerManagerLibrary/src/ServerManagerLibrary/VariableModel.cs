using System;
using System.IO;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A named value read from a host (a process's or service's resource, a chart point's
    /// instance and value).
    /// </summary>
    [Serializable]
    public class VariableModel : BaseModel
    {
        public string Name { get; set; }
        public double Value { get; set; }

        /// <summary>The value as a chart plots it.</summary>
        public double DoubleValue => Value;

        public VariableModel() { }
        public VariableModel(BinaryReader br) : base(br) { }
        public VariableModel(string name, double value)
        {
            Name = name;
            Value = value;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Name = br.ReadString();
            Value = br.ReadDouble();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Name);
            bw.Write(Value);
        }
    }
}
