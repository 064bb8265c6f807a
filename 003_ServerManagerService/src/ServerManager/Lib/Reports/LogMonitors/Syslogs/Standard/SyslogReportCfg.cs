namespace ServerManager.Lib.Reports.LogMonitors.Syslogs.Standard
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using ServerManager.Lib.Cfgs;
    using ServerManager.Lib.Filters;

    using ServerManagerLibrary;

    public class SyslogReportCfg : BaseSyslogReportCfg
    {
        #region Version History

        // 1 - Initial release.
        // 2 - Added FilterOption.
        // 3 - Many change (3.0.0.529).

        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;
        private const byte VERSION_3 = 3;

        #endregion

        #region Constructors.

        /// <summary>
        /// Reads after the syslog base block. Versions 1 and 2 share the old filter layout; version 2
        /// adds the filter option.
        /// </summary>
        public SyslogReportCfg(BinaryReader br) : base(br)
        {
            FilterItemCfgs = new List<ReportFilterItemCfg>();

            byte version = br.ReadByte();
            if (version > VERSION_3 ||
                version == 0)
                throw new VersionException(this, version);

            // Old records held one filter id with no frequency rule data in the stream, so a
            // default rule is created in memory.
            if (version <= VERSION_2) // Prior 3.0.0.527. There was only one frequency rule.
            {
                ReportFilterItemCfg itemCfg = new ReportFilterItemCfg();
                itemCfg.FilterCfgId = br.ReadUInt32();
                itemCfg.FrequencyRuleCfg = new FrequencyRuleCfg(); // 3.0.0.527 removed frequency rules.

                // A filter id of 0 is treated as no filter, so nothing is added and the list stays
                // empty.
                if (itemCfg.FilterCfgId > 0)
                    FilterItemCfgs.Add(itemCfg);
            }
            else // 3.0.0.529
            {
                // Count is a single byte, so at most 255 filter items.
                byte number = br.ReadByte();
                for (int i = 0; i < number; i++)
                {
                    FilterItemCfgs.Add(new ReportFilterItemCfg(br));
                }
            }

            // Version 1 leaves FilterOption at the enum's default value.
            if (version >= VERSION_2)
            {
                FilterOption = (FilterOptionTypes)br.ReadByte();
            }
        }

        #endregion

        #region Variables.

        public FilterOptionTypes FilterOption;

        public List<ReportFilterItemCfg> FilterItemCfgs;

        #endregion
    }
}
