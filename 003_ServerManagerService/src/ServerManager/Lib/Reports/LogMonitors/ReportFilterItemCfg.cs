/*
 * Holds one filter reference and its frequency rule for log reports. The parameterless constructor
 * lets readers of older layouts fill the fields by hand. The stream constructor reads version 1,
 * then a 32-bit filter id, then a nested frequency rule block.
 */
namespace ServerManager.Lib.Reports.LogMonitors
{
    using System;
    using System.IO;

    using ServerManager.Lib.Cfgs;
    using ServerManager.Lib.Filters;

    using ServerManagerLibrary;

    public class ReportFilterItemCfg : BaseCfg
    {
        #region Version History

        // 1 - Initial release.

        private const byte VERSION_1 = 1;

        #endregion

        #region Constructors.

        /// <summary>
        /// Leaves FilterCfgId at 0 and FrequencyRuleCfg null until the caller sets them.
        /// </summary>
        public ReportFilterItemCfg()
        {
        }

        public ReportFilterItemCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if (version > VERSION_1 ||
                version == 0)
                throw new VersionException(this, version);

            FilterCfgId = br.ReadUInt32();
            // The nested rule block reads its own bytes right after the id.
            FrequencyRuleCfg = new FrequencyRuleCfg(br);
        }

        #endregion

        #region Variables.

        public UInt32 FilterCfgId = 0;
        public FrequencyRuleCfg FrequencyRuleCfg = null;

        #endregion
    }
}
