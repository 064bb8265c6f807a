/*
 * Holds a frequency rule made of an enabled flag, a Value, a Period and its units. These are read
 * after a version byte that must equal 1; any other version throws VersionException.
 */
using ServerManagerLibrary;
using System.IO;

namespace ServerManager.Lib.Filters
{
    public class FrequencyRuleCfg : Cfgs.BaseCfg
    {
        public bool Enabled;
        public uint Value;
        public uint Period;
        public ThrottlePeriodTypes PeriodUnits;

        const byte VERSION_1 = 1;

        /// <summary>
        /// Leaves Enabled false and all the numbers at zero.
        /// </summary>
        public FrequencyRuleCfg()
        {
        }

        public FrequencyRuleCfg(BinaryReader br)
        {
            byte version = br.ReadByte();

            if (version != VERSION_1)
                throw new VersionException(this, version);

            Enabled = br.ReadBoolean();
            Value = br.ReadUInt32();
            Period = br.ReadUInt32();
            PeriodUnits = (ThrottlePeriodTypes)br.ReadByte();
        }
    }
}
