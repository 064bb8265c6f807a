/*
 * Reads a summary report after the common report block. It reads a version byte that must be 1,
 * two id blocks for template groups and then templates, four option fields, and a 16-bit counted
 * list of per-template options. Each entry starts with a 16-bit template type, which ReportFactory
 * uses to pick the reader for the rest of that entry.
 */
namespace ServerManager.Lib.Reports.Summary
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using ServerManager.Lib.Cfgs;

    using ServerManagerLibrary;

    public class SummaryReportCfg : BaseReportCfg
    {
        #region Variables.

        /// <summary>
        /// Execute the schedule after the report job is finished.
        /// </summary>
        public bool Execute = false;

        public FkIdsCfg TemplateGroupsCfg = null;
        public FkIdsCfg TemplatesCfg = null;

        public SummaryReportGroupByTypes GroupBy;
        public bool HideInformationItems = false;
        public bool HideErrorItems = false;

        public List<BaseSummaryReportTemplateOptionsCfg> TemplateOptionsCfgs = null;

        #endregion

        #region Versions

        private const byte VERSION_1 = 1;

        #endregion

        #region Constructors.

        public SummaryReportCfg(BinaryReader br) : base(br)
        {
            // Created before any read, so the list is non-null even when no entry is stored.
            TemplateOptionsCfgs = new List<BaseSummaryReportTemplateOptionsCfg>();

            byte version = br.ReadByte();
            if (version > VERSION_1 ||
                version == 0)
                throw new VersionException(this, version);

            // Template groups are read before templates, and this order must match the stream.
            TemplateGroupsCfg = new FkIdsCfg(br);
            TemplatesCfg = new FkIdsCfg(br);
            Execute = br.ReadBoolean();
            // The grouping is one byte, cast as it is to the enum.
            GroupBy = (SummaryReportGroupByTypes)br.ReadByte();
            HideInformationItems = br.ReadBoolean();
            HideErrorItems = br.ReadBoolean();

            UInt16 number = br.ReadUInt16();
            for (UInt16 count = 0; count < number; count++)
            {
                // The two-byte type is read inside the argument list, before the factory call that
                // reads the entry's options.
                BaseSummaryReportTemplateOptionsCfg optionsCfg = ReportFactory.CreateSummaryReportTemplateOptionsCfg((Templates.TemplateTypes)br.ReadUInt16(), br);
                // An entry whose type the factory does not handle gives null and is not added, so
                // the list can hold fewer items than the stored count; for example, a count of 3
                // with one unhandled type gives 2 items.
                if (optionsCfg != null)
                    TemplateOptionsCfgs.Add(optionsCfg);
            }
        }

        #endregion
    }
}
