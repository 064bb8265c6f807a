/*
 * Reads a standard text log report after the text log block. It reads a version byte of 1 or 2,
 * then a byte-counted list of filter items; version 2 adds a filter option byte. Unlike the event
 * log reader, there is no older single-filter layout to convert.
 */
namespace ServerManager.Lib.Reports.LogMonitors.TextLogs.Standard
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using ServerManager.Lib.Cfgs;
    using ServerManager.Lib.Filters;

    using ServerManagerLibrary;

    public class TextLogReportCfg : BaseTextLogReportCfg
    {
        #region Version History

        // 1 - Initial release.
        // 2 - Added FilterOption.

        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;

        #endregion

        #region Constructors.

        public TextLogReportCfg(BinaryReader br) : base(br)
        {
            // Created before any read, so the list is non-null even when the count is 0.
            FilterItemCfgs = new List<ReportFilterItemCfg>();

            byte version = br.ReadByte();
            if (version > VERSION_2 ||
                version == 0)
                throw new VersionException(this, version);

            // The count is one byte, so at most 255 items are read.
            byte number = br.ReadByte();
            for (int i = 0; i < number; i++)
            {
                FilterItemCfgs.Add(new ReportFilterItemCfg(br));
            }

            // Version 1 leaves FilterOption at the enum's default value.
            if (version > VERSION_1)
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
