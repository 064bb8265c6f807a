/*
 * Reads the CPU options of a summary report, version 1 only, and reports TemplateTypes.Cpu as its
 * type. No reader is passed to the base class, so the version byte is read first.
 */
using System.ComponentModel;
using System.IO;
using ServerManager.Lib.Logs.Filters;
using ServerManager.Lib.Reports.Summary;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Cpu
{
    /// <summary>
    /// Cpu Monitor Summary Report specific Template Options.
    /// </summary>
    public class CpuSummaryReportTemplateOptionsCfg : BaseSummaryReportTemplateOptionsCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public CpuSummarySortableColumns SortBy;
        public ListSortDirection SortOrder;
        public bool ShowHistory;
        public DateCriteriaCfg DateCriteriaCfg;

        #endregion

        public CpuSummaryReportTemplateOptionsCfg(BinaryReader br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            // Sort column and direction are each one byte cast to its enum without a range check;
            // ListSortDirection uses 0 for ascending and 1 for descending.
            SortBy = (CpuSummarySortableColumns)br.ReadByte();
            SortOrder = (ListSortDirection)br.ReadByte();
            ShowHistory = br.ReadBoolean();

            if (ShowHistory)
            {
                DateCriteriaCfg = new DateCriteriaCfg(br);
            }

            // History criteria are in the stream only when ShowHistory is set; otherwise the field
            // is still null here and gets a default, so callers never see null.
            if (DateCriteriaCfg == null)
            {
                DateCriteriaCfg = new DateCriteriaCfg();
            }
        }

        public override TemplateTypes Type
        {
            get { return TemplateTypes.Cpu; }
        }
    }
}
