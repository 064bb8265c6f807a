/*
 * Reads a memory monitor template after base(br): a version byte that must be 1, then the load
 * limit as one byte, so 0 to 255 with no range check.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Memory
{
    public class MemoryTemplateCfg : BaseServerMonitorTemplateCfg
    {
        private const byte VERSION_1 = 1;
        public byte MaximumLoadPercentage;

        public MemoryTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            MaximumLoadPercentage = br.ReadByte();
        }
    }
}
