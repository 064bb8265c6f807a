/*
 * Reads a CPU monitor template after base(br), accepting versions 1 to 3 and giving defaults for
 * the fields that older versions lack.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Cpu
{
    public class CpuTemplateCfg : BaseServerMonitorTemplateCfg
    {
        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;
        private const byte VERSION_3 = 3;

        public byte MaximumLoadPercentage;
        public bool UseAverage;
        public bool ShowProcessDetail;
        public string Operand;

        public CpuTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_3 || version == 0)
            {
                throw new VersionException(this, version);
            }

            MaximumLoadPercentage = br.ReadByte();
            UseAverage = br.ReadBoolean();

            // Version 1 has no ShowProcessDetail byte, which leaves it false.
            if (version > VERSION_1)
            {
                ShowProcessDetail = br.ReadBoolean();
            }

            // Before version 3 no operand was stored, so the comparison defaults to ">".
            if (version > VERSION_2)
            {
                Operand = br.ReadString();
            }
            else
            {
                Operand = ">";
            }
        }
    }
}
