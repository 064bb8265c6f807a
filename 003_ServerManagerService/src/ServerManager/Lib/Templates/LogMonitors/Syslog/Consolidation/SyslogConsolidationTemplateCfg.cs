/*
 * Reads a syslog consolidation template after base(br) runs on the same reader, accepting versions
 * 1 and 2 and turning the retention policy reference into an id list in both cases.
 */
using System.IO;
using ServerManager.Lib.Cfgs;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.Syslog.Consolidation
{
    public class SyslogConsolidationTemplateCfg : BaseTemplateTypeCfg
    {
        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;

        #region Properties

        public uint ConsolidationFilterId;
        public FkIdsCfg LogRepositoryRetentionPolicyTemplateIdsCfg = new FkIdsCfg();

        #endregion

        public SyslogConsolidationTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_2 || version == 0)
            {
                throw new VersionException(this, version);
            }

            ConsolidationFilterId = br.ReadUInt32();

            // Version 1 stores one policy id, which is added to the empty list made by the field
            // initializer; version 2 stores a full list that replaces that initial one.
            if (version == VERSION_1)
            {               
                LogRepositoryRetentionPolicyTemplateIdsCfg.AddId(br.ReadUInt32());
            }
            else if (version > VERSION_1)
            {
                LogRepositoryRetentionPolicyTemplateIdsCfg = new FkIdsCfg(br);
            }
        }
    }
}
