/*
 * Reads the syslog part of a filter-action assignment, which is only a version byte of 1 after the
 * shared base fields; any other version throws.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.Syslog
{
    public class SyslogFilterActionAssignmentCfg : BaseFilterActionAssignmentCfg
    {
        private const byte VERSION_1 = 1;
        
        public SyslogFilterActionAssignmentCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }
        }
    }
}
