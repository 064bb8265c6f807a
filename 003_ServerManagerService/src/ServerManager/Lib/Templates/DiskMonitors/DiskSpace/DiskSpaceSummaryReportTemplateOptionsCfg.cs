/*
 * Reads the sort and consumption-rate options of a disk-space summary report, whose Type is
 * DiskSpace. Version 1 data holds only the sort column and the direction, one byte each. Version 2
 * adds the consumption-rate flag and, only when that flag is set, a DateCriteriaCfg.
 */
using System;
using System.IO;
using System.ComponentModel;

using ServerManagerLibrary;
using ServerManager.Lib.Reports.Summary;
using ServerManager.Lib.Logs.Filters;

namespace ServerManager.Lib.Templates.DiskMonitors.DiskSpace
{
  public class DiskSpaceSummaryReportTemplateOptionsCfg : BaseSummaryReportTemplateOptionsCfg
  {
    public DiskSummarySortableColumns SortBy;
    public ListSortDirection SortOrder;

    public bool ShowConsumptionRate;
    public DateCriteriaCfg DateCriteriaCfg;

    private const byte VERSION_1 = 1;
    private const byte VERSION_2 = 2;

    public DiskSpaceSummaryReportTemplateOptionsCfg(BinaryReader br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_2 || version == 0)
        throw new VersionException(this, version);

      this.SortBy = (DiskSummarySortableColumns)br.ReadByte();
      this.SortOrder = (ListSortDirection)br.ReadByte();

      if (version > VERSION_1)
      {
        this.ShowConsumptionRate = br.ReadBoolean();
        if (this.ShowConsumptionRate)
          this.DateCriteriaCfg = new DateCriteriaCfg(br);

      }

      // Ensures DateCriteriaCfg is never null after construction: version 1 data, or a cleared
      // flag, gets a default-constructed instance.
      if (this.DateCriteriaCfg == null)
        this.DateCriteriaCfg = new DateCriteriaCfg();
    }

    public override TemplateTypes Type
    {
      get { return TemplateTypes.DiskSpace; }
    }
  }
}
