/*
 * Reads the memory options of a summary report, version 1 only, and reports TemplateTypes.Memory
 * as its type. No reader is passed to the base class, so the version byte comes first, followed by
 * the sort column, sort direction and history flag.
 */
using System.ComponentModel;
using System.IO;
using ServerManager.Lib.Logs.Filters;
using ServerManager.Lib.Reports.Summary;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Memory
{
    /// <summary>
    /// Memory Monitor Summary Report specific Template Options.
    /// </summary>
    public class MemorySummaryReportTemplateOptionsCfg : BaseSummaryReportTemplateOptionsCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public MemorySummarySortableColumns SortBy;
        public ListSortDirection SortOrder;
        public bool ShowHistory;
        public DateCriteriaCfg DateCriteriaCfg;

        #endregion

        public MemorySummaryReportTemplateOptionsCfg(BinaryReader br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            // Each sort setting is one byte cast straight to its enum, with no range check.
            SortBy = (MemorySummarySortableColumns)br.ReadByte();
            SortOrder = (ListSortDirection)br.ReadByte();
            ShowHistory = br.ReadBoolean();

            if (ShowHistory)
            {
                DateCriteriaCfg = new DateCriteriaCfg(br);
            }

            // Date criteria are read only when ShowHistory is set; otherwise this default is
            // created, so the field is never null after construction.
            if (DateCriteriaCfg == null)
            {
                DateCriteriaCfg = new DateCriteriaCfg();
            }
        }

        public override TemplateTypes Type
        {
            get { return TemplateTypes.Memory; }
        }
    }
}
