using System;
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

        /// <summary>Whether a run that was stopped starts again from the beginning rather than where it stopped.</summary>
        public bool Restart { get; set; }

        /// <summary>Who disabled it and when (the service stamps them; cleared when enabled).</summary>
        public string DisabledBy { get; set; }

        public DateTime? DisabledTime { get; set; }

        /// <summary>When a disabled item with AutoReEnable is enabled again: the wait after DisabledTime.</summary>
        public DateTime GetReEnableTime()
        {
            var disabledTime = DisabledTime ?? DateTime.Now;
            switch (AutoReEnableUnits)
            {
                case ClearFrequencyUnits.Hours: return disabledTime.AddHours(AutoReEnableFrequency);
                case ClearFrequencyUnits.Days: return disabledTime.AddDays(AutoReEnableFrequency);
                case ClearFrequencyUnits.Weeks: return disabledTime.AddDays(7 * AutoReEnableFrequency);
                default: return disabledTime.AddMinutes(AutoReEnableFrequency);
            }
        }

        /// <summary>The same settings (who disabled it and when aside).</summary>
        public override bool Equals(object obj)
        {
            return obj is ExecutionEnabledModel m && m.Enabled == Enabled && m.AutoReEnable == AutoReEnable
                && m.AutoReEnableFrequency == AutoReEnableFrequency && m.AutoReEnableUnits == AutoReEnableUnits && m.Restart == Restart;
        }

        public override int GetHashCode() => (Enabled, AutoReEnable, AutoReEnableFrequency, AutoReEnableUnits, Restart).GetHashCode();

        public ExecutionEnabledModel() { }
        public ExecutionEnabledModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Enabled = br.ReadBoolean();
            AutoReEnable = br.ReadBoolean();
            AutoReEnableFrequency = br.ReadUInt16();
            AutoReEnableUnits = (ClearFrequencyUnits)br.ReadByte();
            Restart = br.ReadBoolean();
            DisabledBy = br.ReadString();
            DisabledTime = br.ReadBoolean() ? new DateTime(br.ReadInt64()) : (DateTime?)null;
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Enabled);
            bw.Write(AutoReEnable);
            bw.Write(AutoReEnableFrequency);
            bw.Write((byte)AutoReEnableUnits);
            bw.Write(Restart);
            bw.WriteString(DisabledBy);
            bw.Write(DisabledTime.HasValue);
            if (DisabledTime.HasValue)
                bw.Write(DisabledTime.Value.Ticks);
        }
    }
}
