/*
 * Reads a standard event log report's filter settings after the event log block. Versions 1 and 2
 * store a single filter id with the duplicate and collapse options inline, and this reader turns
 * that into a list of one item. Versions 3 and 4 store a byte-counted list of filter items
 * followed by the same two options. Version 4 adds a filter option byte.
 */
namespace ServerManager.Lib.Reports.LogMonitors.EventLogs.Standard
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using ServerManager.Lib.Cfgs;
    using ServerManager.Lib.Filters;

    using ServerManagerLibrary;

    public class EventLogReportCfg : BaseEventLogReportCfg
    {
        public bool HideDuplicates = false;

        public CollapseOrderTypes CollapseOrder;

        public FilterOptionTypes FilterOption;

        #region Version History.

        // 1 - Initial release.
        // 2 - Updated FrequencyRule.
        // 3 - Many changes (3.0.0.529).
        // 4 - Added FilterOption.

        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;
        private const byte VERSION_3 = 3;
        private const byte VERSION_4 = 4;

        #endregion

        #region Constructors.

        public EventLogReportCfg(BinaryReader br)
            : base(br)
        {
            // Created before any read, so the list is non-null on every accepted path, even when
            // no item is added.
            FilterItemCfgs = new List<ReportFilterItemCfg>();

            byte version = br.ReadByte();
            if (version > VERSION_4 ||
                version == 0)
                throw new VersionException(this, version);

            // The old layout is filter id, hide flag and collapse byte, then a frequency rule
            // block for version 2 only.
            if (version <= VERSION_2) // Prior 3.0.0.527
            {
                ReportFilterItemCfg itemCfg = new ReportFilterItemCfg();

                itemCfg.FilterCfgId = br.ReadUInt32();
                HideDuplicates = br.ReadBoolean();
                CollapseOrder = (CollapseOrderTypes)br.ReadByte();

                // Version 1 stores no rule, so a default rule is built without reading from the
                // stream.
                if (version > VERSION_1)
                    itemCfg.FrequencyRuleCfg = new FrequencyRuleCfg(br);
                else
                    itemCfg.FrequencyRuleCfg = new FrequencyRuleCfg(); // 3.0.0.527 removed frequency rules.

                // An id of 0 is not added, so an old stream with id 0 gives an empty list.
                if (itemCfg.FilterCfgId > 0)
                    FilterItemCfgs.Add(itemCfg);
            }
            else // 3.0.0.529
            {
                // The count is one byte, so at most 255 items are read.
                byte number = br.ReadByte();
                for (int i = 0; i < number; i++)
                {
                    FilterItemCfgs.Add(new ReportFilterItemCfg(br));
                }

                HideDuplicates = br.ReadBoolean();
                CollapseOrder = (CollapseOrderTypes)br.ReadByte();
            }

            // Versions below 4 leave FilterOption at the enum's default value.
            if (version > VERSION_3)
            {
                FilterOption = (FilterOptionTypes)br.ReadByte();
            }
        }

        #endregion

        #region Variables.

        public List<ReportFilterItemCfg> FilterItemCfgs;

        #endregion
    }
}
