using System.ComponentModel;
using System.IO;

using ServerManagerLibrary;
using ServerManager.Lib.Reports.Summary;
using ServerManager.Lib.Logs.Filters;

namespace ServerManager.Lib.Templates.DiskMonitors.DirectorySize
{
  /// <summary>
  /// Directory size options of a summary report: sort column and order, then whether history is
  /// shown; the date criteria are stored only when it is.
  /// </summary>
  public class DirectorySizeSummaryReportTemplateOptionsCfg : BaseSummaryReportTemplateOptionsCfg
  {
    public DirectorySummarySortableColumns SortBy;
    public ListSortDirection SortOrder;

    public bool ShowHistory;
    public DateCriteriaCfg DateCriteriaCfg;

    private const byte VERSION_1 = 1;

    public DirectorySizeSummaryReportTemplateOptionsCfg(BinaryReader br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1 || version == 0)
        throw new VersionException(this, version);

      this.SortBy = (DirectorySummarySortableColumns)br.ReadByte();
      this.SortOrder = (ListSortDirection)br.ReadByte();
      this.ShowHistory = br.ReadBoolean();
      if (this.ShowHistory)
        this.DateCriteriaCfg = new DateCriteriaCfg(br);

      // Never null: default criteria when none are stored.
      if (this.DateCriteriaCfg == null)
        this.DateCriteriaCfg = new DateCriteriaCfg();
    }

    public override TemplateTypes Type
    {
      get { return TemplateTypes.DirectorySize; }
    }
  }
}
