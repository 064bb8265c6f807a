/*
 * Reads the file size options of a summary report, version 1 only, and reports
 * TemplateTypes.FileSize as its type. No reader is passed to the base class here, so the version
 * byte is the first byte consumed.
 */
using System.IO;
using ServerManager.Lib.Logs.Filters;
using ServerManager.Lib.Reports.Summary;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.TextLog.FileSize
{
    /// <summary>
    /// File Size Monitor Summary Report specific Template Options.
    /// </summary>
    public class FileSizeSummaryReportTemplateOptionsCfg : BaseSummaryReportTemplateOptionsCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public bool ShowChart;
        public DateCriteriaCfg DateCriteriaCfg;

        #endregion

        public FileSizeSummaryReportTemplateOptionsCfg(BinaryReader br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            ShowChart = br.ReadBoolean();

            // Date criteria are stored only when ShowChart is set; otherwise a default
            // DateCriteriaCfg is created, so the field is never null after construction.
            if (ShowChart)
            {
                DateCriteriaCfg = new DateCriteriaCfg(br);
            }
            else
            {
                DateCriteriaCfg = new DateCriteriaCfg();
            }
        }

        public override TemplateTypes Type
        {
            get { return TemplateTypes.FileSize; }
        }
    }
}
