/*
 * Reads one idle file mask: base mask data, version 1, the inherited SerializeIn, then a two-byte
 * threshold and a one-byte ClearFrequencyUnits code. Neither value is range-checked here, so any
 * byte value is cast to the enum as it is.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.TextLog.IdleFile
{
    public class MaskCfg : BaseMaskCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public ushort Threshold;
        public ClearFrequencyUnits Units;
        
        #endregion

        public MaskCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            //Relies upon combination of settings from legacy BaseMaskCfg class
            SerializeIn(br);

            Threshold = br.ReadUInt16();
            Units = (ClearFrequencyUnits) br.ReadByte();
        }
    }
}
