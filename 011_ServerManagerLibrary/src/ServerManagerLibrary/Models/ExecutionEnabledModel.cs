using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Whether a host, template, report or auto-config runs, and, when disabled, whether it enables
    /// itself again after the given wait.
    /// </summary>
    public class ExecutionEnabledModel : BaseModel
    {
        public bool Enabled { get; set; } = true;

        public bool AutoReEnable { get; set; }

        public ushort AutoReEnableFrequency { get; set; }

        public ClearFrequencyUnits AutoReEnableUnits { get; set; }

        public ExecutionEnabledModel() { }
        public ExecutionEnabledModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Enabled = br.ReadBoolean();
            AutoReEnable = br.ReadBoolean();
            AutoReEnableFrequency = br.ReadUInt16();
            AutoReEnableUnits = (ClearFrequencyUnits)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Enabled);
            bw.Write(AutoReEnable);
            bw.Write(AutoReEnableFrequency);
            bw.Write((byte)AutoReEnableUnits);
        }
    }
}
