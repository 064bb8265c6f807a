using System;
using System.IO;
using ServerManager.Lib.Cfgs;
using ServerManagerLibrary;

namespace ServerManager.Lib.Actions
{
    /// <summary>
    /// When actions fire again: auto clear, duplicate suppression, and the repeat period and its
    /// unit.
    /// </summary>
    public class ActionRulesCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;

        public bool AutoClear;
        public bool SuppressActions;
        public uint Frequency;
        public ThrottlePeriodTypes Units;

        public ActionRulesCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("ActionRulesCfg: Invalid version");

            AutoClear = br.ReadBoolean();
            SuppressActions = br.ReadBoolean();
            Frequency = br.ReadUInt32();
            Units = (ThrottlePeriodTypes)br.ReadByte();
        }
    }
}
