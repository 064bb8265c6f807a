using System;
using System.IO;
using ServerManager.Lib.Cfgs;
using ServerManagerLibrary;

namespace ServerManager.Lib.Schedules
{
    /// <summary>
    /// Whether a template, report or auto-config runs, and whether a disabled one turns itself
    /// back on after a period: version byte, two flags, the period and its unit.
    /// </summary>
    public class EnableDisableCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;

        public bool Enabled;
        public bool AutoReEnable;
        public uint AutoReEnableFrequency;
        public ThrottlePeriodTypes AutoReEnableUnits;

        public EnableDisableCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("EnableDisableCfg: Invalid version");

            Enabled = br.ReadBoolean();
            AutoReEnable = br.ReadBoolean();
            // The period is read even when AutoReEnable is false, so the layout stays fixed.
            AutoReEnableFrequency = br.ReadUInt32();
            AutoReEnableUnits = (ThrottlePeriodTypes)br.ReadByte();
        }
    }
}
