/*
 * Reads a syslog monitor template: after base(br) and a version byte that must be 1, a one-byte
 * count of assignments follows, so at most 255 are stored. Each assignment is read in turn, and
 * RemoveSortOrder then turns any SortValue numbers into list order.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.Syslog.Monitor
{
    public class SyslogMonitorTemplateCfg : BaseTemplateTypeCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public BaseFilterActionAssignmentCfgCollection FaaCfgCollection = new BaseFilterActionAssignmentCfgCollection();

        #endregion

        public SyslogMonitorTemplateCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            byte count = br.ReadByte();

            for (byte i = 0; i < count; i++)
            {
                FaaCfgCollection.FaaCfgs.Add(new SyslogFilterActionAssignmentCfg(br));
            }

            FaaCfgCollection.RemoveSortOrder();
        }
    }
}
