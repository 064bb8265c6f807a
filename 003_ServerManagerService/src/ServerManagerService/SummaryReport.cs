/*
 * Builds a summary report of monitor results for a set of host and template pairs, and can
 * optionally run those monitors first. ExecuteWithResult picks the pairs with
 * GetSummaryReportItems. It then refreshes each pair's last stored state and passes the list
 * through FilterItems. AddMetaData adds extra log-size and chart values, and CreateContentModel
 * lays the rows out into one table per host, template or template subtype. The finished content is
 * kept in the ad field, which CreateCompleteActionData hands back, so it holds something only
 * after ExecuteWithResult has run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using XPlatformShared;
using XPlatformShared.Data;

/// <summary>
/// Summary Report
/// </summary>
namespace ServerManagerService
{
  /// <summary>
  /// SummaryReport
  /// </summary>
  public class SummaryReport : BaseReport
  {
    /// <summary>
    /// Action data for the most recent run; ExecuteWithResult creates a new instance on each run
    /// and CreateCompleteActionData returns it unchanged.
    /// </summary>
    private SummaryReportActionData ad;

    /// <summary>
    /// ReportModel
    /// </summary>
    public SummaryReportModel SummaryReportModel
    {
      get
      {
        // The cast throws InvalidCastException when the report's TypeModel is not a
        // SummaryReportModel.
        return (SummaryReportModel)Model.TypeModel;
      }
    }

    /// <summary>
    /// HostModel
    /// </summary>
    public HostModel HostModel { get; set; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="reportModel">ReportModel</param>
    /// <param name="startDateTime">DateTime</param>
    /// <param name="logger">ISenderLogger</param>
    public SummaryReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger)
    {
    }

    /// <summary>
    /// ExecuteWithResult
    /// </summary>
    /// <param name="sender">sender</param>
    /// <returns>Task<SResultModel></returns>
    public override async Task<SResultModel> ExecuteWithResult(object sender)
    {
      // A bool sender decides whether executed monitors are awaited; any other sender, including
      // null, keeps the default of waiting.
      var waitForResults = true;
      if (sender is bool snder)
      {
        waitForResults = snder;
      }

      // The result is created before any work, so its initial Message is what gets appended to the
      // completion text further down.
      var rm = new SResultModel(ResultType);

      // Pairs are picked and sorted before anything runs, so monitors added to hosts or templates
      // during the run are not included.
      var resultModels = GetSummaryReportItems();
      // Created with Completed state here and only filled with content after filtering and
      // metadata are done.
      ad = new SummaryReportActionData(ExecutableState.Completed, Model, logger, cts);
      // Running monitors is optional; when Execute is off the report shows whatever results each
      // monitor last stored.
      if (this.SummaryReportModel.Execute)
      {
        var tasks = new List<Task>();
        foreach (var summaryItem in resultModels)
        {
          // Only templates whose type supports report execution are run; the rest still appear
          // with their stored state.
          if (summaryItem.Template.TypeModel.SupportsReportExecution)
          {
            var task = Task.Run(async () =>
            {
              try
              {
                // In waiting mode each pair runs through the manager and its task ends only when
                // the monitor finishes; otherwise the monitor is only started and the task ends
                // almost at once.
                if (waitForResults)
                {
                  var tm = TemplatesObject.Instance.Get(summaryItem.TemplateId, true);
                  await ManagerObject.Instance.ExecuteMonitorAndWait(null, summaryItem.HostId, tm, false);
                }
                else
                {
                  // The id pair is passed as a two-element array of host id then template id.
                  MonitorsObject.Instance.Execute(null, new uint[] { summaryItem.HostId, summaryItem.TemplateId });
                }
              }
              catch (Exception)
              {
              }
            });
            tasks.Add(task);
          }
        }
        // Blocks until every monitor task ends; a cancelled token makes WaitAll throw
        // OperationCanceledException instead of returning. Exceptions inside the tasks are caught
        // in the task itself, so they never reach this call.
        Task.WaitAll(tasks.ToArray(), this.cts.Token);
      }

      // MonitorStatus must be set on every item before FilterItems, because FilterItems reads
      // MonitorStatus.SResultModel to decide whether to split an item into sub-rows.
      foreach (var sri in resultModels)
      {
        var state = MonitorFactory.GetState(sri.Host, sri.Template, this.cts);
        var monitorStatus = new MonitorStatusModel(MonitorsObject.Instance.IsRunning(sri.MonitorModel), state.SResultModel,
          state.LastTimeExecuted,
          state.NextTimeToExecute);
        sri.MonitorStatus = monitorStatus;
      }

      // Filtering may both drop items and add new ones, since a collection result is split into
      // one item per sub-result.
      resultModels = FilterItems(resultModels);

      // Metadata for every item is gathered in parallel on the thread pool; each task writes only
      // to its own item's result model.
      var metaDataTasks = new List<Task>();
      foreach (var summaryItem in resultModels)
      {
        metaDataTasks.Add(AddMetaData(summaryItem));
      }
      // Like the earlier wait, a cancelled token throws here; failures inside AddMetaData are
      // logged there and do not surface.
      Task.WaitAll(metaDataTasks.ToArray(), this.cts.Token);

      // The content is built only after all metadata tasks end, because rows read the metadata
      // values that those tasks write.
      this.ad.BaseContent = this.CreateContentModel(resultModels);
      this.ad.Level = Level.Information;

      // Trim removes the trailing spaces when the result's own message is empty.
      this.ad.Message = (Resources.REPORT_COMPLETED + "  " + rm.Message).Trim();
      // With DropEmptyReports set, an empty report returns early with IsNoContent and a warning
      // log; ad still holds the built content.
      if (this.Model.DropEmptyReports && this.ad.IsEmpty)
      {
        rm.Message = Resources.REPORT_DROPPED_EMPTY;
        rm.IsNoContent = true;
        this.Log(Level.Warning, rm.Message);
        return rm;
      }

      // The caller's message becomes the action data's short form, and it replaces the completion
      // text set on ad above.
      rm.Message = this.ad.ShortMessage;
      this.Log(Level.Information, rm.Message);

      await Task.CompletedTask;

      return rm;
    }

    /// <summary>
    /// Builds a status for one sub-result of a split item: running flag and timing come from the
    /// monitor's stored state, but the result shown is the supplied sub-result srm.
    /// </summary>
    private void LoadMonitorStatus(SummaryReportResultModel summaryItem, SResultModel srm)
    {
      var state = MonitorFactory.GetState(summaryItem.Host, summaryItem.Template, this.cts);
      var monitorStatus = new MonitorStatusModel(MonitorsObject.Instance.IsRunning(summaryItem.MonitorModel), srm,
        state.LastTimeExecuted,
        state.NextTimeToExecute);
      summaryItem.MonitorStatus = monitorStatus;
    }

    /// <summary>
    /// CreateCompleteActionData
    /// </summary>
    /// <param name="result">Result</param>
    /// <returns>ActionData</returns>
    public override ActionData CreateCompleteActionData(SResultModel result)
    {
      // Returns whatever the last ExecuteWithResult stored, ignoring result; before any run this
      // is null.
      return this.ad;
    }


    /// <summary>
    /// Set by GetSummaryReportItems when it falls back to all enabled hosts; SortByHost reads it to
    /// add a HOST column, so item selection must run before the content is built.
    /// </summary>
    private bool IsErrorReport { get; set; } = false;

    /// <summary>
    /// GetSummaryReportItems
    /// </summary>
    /// <returns>List<SummaryReportResultModel></returns>
    public List<SummaryReportResultModel> GetSummaryReportItems()
    {
      // Keyed by each item's HashCode so a host and template pair reached through several groups
      // appears once; the first one found is kept.
      var dic = new Dictionary<ulong, SummaryReportResultModel>();

      // Both lists are already limited to enabled entries, apart from a directly set HostModel,
      // which is kept as is.
      var hostModels = this.GetAssignedHostTree(true);
      var templateModels = this.GetAssignedTemplateTree(true);
      // First case: no templates are selected, so the templates assigned to each host decide the
      // pairs.
      if (this.SummaryReportModel.TemplatesModel.Ids.Count == 0 && templateModels.Count == 0)
      {
        // With no hosts either, a saved report (Id above zero) that hides info results switches to
        // error-report mode over every enabled host.
        if (hostModels.Count == 0 && this.Model.Id > 0 && this.SummaryReportModel.HideInfoResults)
        {
          IsErrorReport = true;
          hostModels.AddRange(HostsObject.Instance.dat.Items.Where((i) => i.Enabled));
        }

        foreach (var hostModel in hostModels)
        {
          // A disabled host or template still counts when it is set to re-enable itself
          // automatically.
          if (hostModel.Enabled || hostModel.ExecutionEnabledModel.AutoReEnable)
          {
            foreach (var template in HostsObject.Instance.GetAssignedTemplateTree(hostModel))
            {
              if (template.Enabled || template.ExecutionEnabledModel.AutoReEnable)
              {
                var item = new SummaryReportResultModel(this.SummaryReportModel, hostModel, template);
                if (!dic.ContainsKey(item.HashCode))
                {
                  dic.Add(item.HashCode, item);
                }
              }
            }
          }
        }
      }

      else if (hostModels.Count == 0)
      {
        // Second case: templates are selected but no hosts, so each template's assigned hosts
        // decide the pairs.
        foreach (var templateModel in templateModels)
        {
          if (templateModel.Enabled || templateModel.ExecutionEnabledModel.AutoReEnable)
          {
            foreach (var hostModel in TemplatesObject.Instance.GetAssignedHostTree(templateModel))
            {
              if (hostModel.Enabled || hostModel.ExecutionEnabledModel.AutoReEnable)
              {
                var item = new SummaryReportResultModel(this.SummaryReportModel, hostModel, templateModel);
                if (!dic.ContainsKey(item.HashCode))
                {
                  dic.Add(item.HashCode, item);
                }
              }
            }
          }
        }
      }
      else
      {
        // Third case: both are selected, so a pair is used only when the host's assigned template
        // is also in the selected template list.
        foreach (var hostModel in hostModels)
        {
          if (hostModel.Enabled || hostModel.ExecutionEnabledModel.AutoReEnable)
          {
            foreach (var template in HostsObject.Instance.GetAssignedTemplateTree(hostModel))
            {
              if (template.Enabled || template.ExecutionEnabledModel.AutoReEnable)
              {
                // List Contains uses the template's equality, so this keeps the intersection of
                // the host's templates and the selected ones.
                if (templateModels.Contains(template))
                {
                  var item = new SummaryReportResultModel(this.SummaryReportModel, hostModel, template);
                  if (!dic.ContainsKey(item.HashCode))
                  {
                    dic.Add(item.HashCode, item);
                  }
                }
              }
            }
          }
        }
      }

      // Pre-sorts items to match the later grouping; hosts are ordered by their ToString text, and
      // templates by Name or by the type's DisplayType.
      switch (this.SummaryReportModel.GroupBy)
      {
        case SummaryReportGroupByTypes.Host:
          return dic.Values.OrderBy((i) => i.Host.ToString()).ThenBy((i) => i.Template.Name).ToList();
        case SummaryReportGroupByTypes.Template:
          return dic.Values.OrderBy((i) => i.Template.Name).ThenBy((i) => i.Host.ToString()).ToList();
        case SummaryReportGroupByTypes.TemplateType:
          return dic.Values.OrderBy((i) => i.Template.TypeModel.DisplayType).ThenBy((i) => i.Host.ToString()).ToList();
      }

      return null;

    }
    /// <summary>
    /// Applies the hide-info and hide-error options to the items. When not grouped by host, it also
    /// splits a result that holds a collection into one item per sub-result. Each split item is a
    /// copy of its parent with its own status loaded through LoadMonitorStatus.
    /// </summary>
    private List<SummaryReportResultModel> FilterItems(List<SummaryReportResultModel> resultModels)
    {
      var filtered = new List<SummaryReportResultModel>();
      foreach (var result in resultModels)
      {
        // The split check reads the refreshed monitor status, but the filter test on unsplit items
        // uses the item's own ResultModel.
        if (this.SummaryReportModel.GroupBy != SummaryReportGroupByTypes.Host && result.MonitorStatus.SResultModel.ResultModel is IResultModelCollection rmc)
        {
          // An empty or null collection keeps the parent as one row, filtered on the parent
          // result's state.
          if (rmc.ResultItems == null || rmc.ResultItems.Length == 0)
          {
            if (this.SummaryReportModel.HideInfoResults || this.SummaryReportModel.HideErrorResults)
            {
              if (this.Filter(result.ResultModel))
              {
                filtered.Add(result);
              }
            }
            else
            {
              filtered.Add(result);
            }
            continue;
          }

          // For example, a collection with three sub-results, one of them an error while
          // HideErrorResults is set, gives two new items and drops the parent.
          foreach (var rmri in rmc.ResultItems)
          {
            if (this.SummaryReportModel.HideInfoResults || this.SummaryReportModel.HideErrorResults)
            {
              if (this.Filter(rmri.ResultModel))
              {
                // A new copy per sub-result, so each row carries its own status without changing
                // the shared parent item.
                var sri = new SummaryReportResultModel(result);
                this.LoadMonitorStatus(sri, rmri);
                filtered.Add(sri);
              }
            }
            else
            {
              var sri = new SummaryReportResultModel(result);
              this.LoadMonitorStatus(sri, rmri);
              filtered.Add(sri);
            }
          }
        }
        else if (this.SummaryReportModel.HideInfoResults || this.SummaryReportModel.HideErrorResults)
        {
          if (this.Filter(result.ResultModel))
          {
            filtered.Add(result);
          }
        }
        else
        {
          filtered.Add(result);
        }
      }
      return filtered;
    }

    /// <summary>
    /// Returns true to keep a result. Healthy, Cancel, Initializing and Info count as info results,
    /// Error counts as an error, and any other state is always kept.
    /// </summary>
    private bool Filter(BaseResultModel result)
    {
      switch (result.State)
      {
        case ResultState.Healthy:
        case ResultState.Cancel:
        case ResultState.Initializing:
        case ResultState.Info:
          if (this.SummaryReportModel.HideInfoResults) return false;
          break;
        case ResultState.Error:
          if (this.SummaryReportModel.HideErrorResults) return false;
          break;
      }
      return true;
    }

    /// <summary>
    /// Hosts assigned to this report, sorted by display text with String.Compare, which compares
    /// using the current culture.
    /// </summary>
    private List<HostModel> GetAssignedHostTree()
    {
      var list = HostsObject.Instance.GetAssignedHostTree(this.Model);
      list.Sort((a, b) => String.Compare(a.ToString(), b.ToString()));
      return list;
    }

    private List<TemplateModel> GetAssignedTemplateTree()
    {
      // Joins templates reached through template groups with templates picked by id; a template in
      // both places appears twice until the bool overload removes repeats.
      var list = TemplatesObject.Instance.dat.GetAssignedModels(this.SummaryReportModel.TemplateGroupsModel.Ids);
      list.AddRange(TemplatesObject.Instance.dat.GetItems(this.SummaryReportModel.TemplatesModel.Ids));
      list.Sort((a, b) => String.Compare(a.ToString(), b.ToString()));
      return list;
    }

    /// <summary>
    /// When HostModel is set, only that host is returned, even if it is disabled; otherwise the
    /// assigned list is limited to enabled hosts and repeats are removed.
    /// </summary>
    private List<HostModel> GetAssignedHostTree(bool hideDisabled)
    {
      if (HostModel != null)
      {
        var list1 = new List<HostModel>();
        list1.Add(HostModel);
        return list1;
      }

      // The list is already sorted, and the filter below keeps that order.
      var list = this.GetAssignedHostTree();
      if (hideDisabled)
      {
        var list2 = new List<HostModel>();
        foreach (var m in list)
        {
          // Contains makes this loop quadratic in the host count, and the first of any equal hosts
          // is kept.
          if (!hideDisabled || m.Enabled)
          {
            {
              if (!list2.Contains(m))
              {
                list2.Add(m);
              }
            }
          }
        }
        list = list2;
      }

      return list;
    }

    /// <summary>
    /// Same filtering as the host overload: enabled templates only, with repeats removed and sorted
    /// order kept.
    /// </summary>
    private List<TemplateModel> GetAssignedTemplateTree(bool hideDisabled)
    {
      var list = this.GetAssignedTemplateTree();
      if (hideDisabled)
      {
        var list2 = new List<TemplateModel>();
        foreach (var m in list)
        {
          if (!hideDisabled || m.Enabled)
          {
            {
              if (!list2.Contains(m))
              {
                list2.Add(m);
              }
            }
          }
        }
        list = list2;
      }

      return list;
    }

    /// <summary>
    /// CreateContentModel
    /// </summary>
    /// <param name="resultModels">IEnumerable<SummaryReportResultModel></param>
    /// <returns>SummaryReportContentModel</returns>
    public SummaryReportContentModel CreateContentModel(List<SummaryReportResultModel> resultModels)
    {
      // A GroupBy value outside the three handled cases gives a content model with no groups.
      var contentModel = new SummaryReportContentModel(this.SummaryReportModel.GroupBy);
      switch (this.SummaryReportModel.GroupBy)
      {
        case SummaryReportGroupByTypes.Host:
          this.SortByHost(contentModel, resultModels);
          break;
        case SummaryReportGroupByTypes.Template:
          this.SortByTemplate(contentModel, resultModels);
          break;
        case SummaryReportGroupByTypes.TemplateType:
          this.SortByTemplateType(contentModel, resultModels);
          break;
      }

      return contentModel;
    }

    private void SortByHost(SummaryReportContentModel contentModel, List<SummaryReportResultModel> resultModels)
    {


      // Grouping on an anonymous type wrapping Host groups by the host's own equality, in the
      // order the hosts first appear in the list.
      var groupedResults = resultModels.GroupBy((i) => new { i.Host });
      foreach (var group in groupedResults)
      {
        var groupModel = new SummaryReportGroupModel(group.Key.Host.Id, group.Key.Host.ToString());

        // The table is created lazily from the first item, so a group always gets its columns
        // before any row is added.
        DataTableEx dt = null;
        foreach (var item in group)
        {
          try
          {
            if (dt == null)
            {
              dt = new DataTableEx(group.Key.Host.ToString());
              dt.AddColumn("LEVEL_IMAGE", Resources.LEVEL_IMAGE, DataTableDataTypes.ResultImage, this.SummaryReportModel.StatusImage);
              dt.AddColumn("RUNNING", Resources.RUNNING, DataTableDataTypes.Boolean, this.SummaryReportModel.IsRunning);
              dt.AddColumn("STATUS", Resources.STATUS, DataTableDataTypes.String, this.SummaryReportModel.Status);
              // The HOST column is added only in error-report mode, where rows from many hosts can
              // share a table; it is always visible there.
              if (IsErrorReport)
              {
                dt.AddColumn("HOST", Resources.HOST, DataTableDataTypes.String, true);
              }
              dt.AddColumn("TEMPLATE", Resources.TEMPLATE, DataTableDataTypes.String, this.SummaryReportModel.Template);
              dt.AddColumn("TIME", Resources.TIME, DataTableDataTypes.DateTime, this.SummaryReportModel.LastTime);
              dt.AddColumn("DURATION", Resources.DURATION, DataTableDataTypes.Duration, this.SummaryReportModel.Duration);
              dt.AddColumn("NEXT_TIME", Resources.NEXT_TIME, DataTableDataTypes.DateTime, this.SummaryReportModel.NextTime);
              dt.AddColumn("MESSAGE", Resources.MESSAGE, DataTableDataTypes.String, this.SummaryReportModel.Message);
              dt.AddColumn("TRIGGER_MESSAGE", Resources.TRIGGER_MESSAGE, DataTableDataTypes.String, this.SummaryReportModel.TriggerMessage);
            }
            AddRow(dt, item);
          }
          catch (Exception e)
          {
            Log(e);
          }

        }
        // Sorts by the column named by Resources.HOST, which in this layout exists only in
        // error-report mode.
        dt.Sort(Resources.HOST, ListSortDirection.Ascending);
        groupModel.DataTable = dt;
        contentModel.GroupModels.Add(groupModel);
      }
    }

    private void SortByTemplate(SummaryReportContentModel contentModel, List<SummaryReportResultModel> resultModels)
    {
      // One table per template, in the order templates first appear, which GetSummaryReportItems
      // sorted by name.
      var groupedResults = resultModels.GroupBy((i) => new { i.Template });
      foreach (var group in groupedResults)
      {
        var groupModel = new SummaryReportGroupModel(group.Key.Template.Id, group.Key.Template.Name);

        DataTableEx dt = null;
        // Per-template-type options choose extra summary columns and sort order; when none exist
        // the table keeps insertion order.
        var groupOptionsModel = this.SummaryReportModel.GetTemplateOptionsModel(group.Key.Template.Type);
        foreach (var item in group)
        {
          try
          {
            if (dt == null)
            {
              dt = new DataTableEx(item.Template.Name);
              dt.AddColumn("LEVEL_IMAGE", null, DataTableDataTypes.ResultImage, this.SummaryReportModel.StatusImage);
              dt.AddColumn("RUNNING", null, DataTableDataTypes.Boolean, this.SummaryReportModel.IsRunning);
              dt.AddColumn("STATUS", Resources.STATUS, DataTableDataTypes.String, this.SummaryReportModel.Status);
              dt.AddColumn("HOST", Resources.HOST, DataTableDataTypes.String, this.SummaryReportModel.Host);
              // The template supplies its own summary columns, placed between HOST and TIME so
              // common columns keep fixed ends.
              foreach (var c in item.Template.GetSummaryDataColumns(groupOptionsModel))
              {
                dt.AddColumn(c);
              }
              dt.AddColumn("TIME", Resources.TIME, DataTableDataTypes.DateTime, this.SummaryReportModel.LastTime);
              dt.AddColumn("DURATION", Resources.DURATION, DataTableDataTypes.Duration, this.SummaryReportModel.Duration);
              dt.AddColumn("NEXT_TIME", Resources.NEXT_TIME, DataTableDataTypes.DateTime, this.SummaryReportModel.NextTime);
              dt.AddColumn("MESSAGE", Resources.MESSAGE, DataTableDataTypes.String, this.SummaryReportModel.Message);
              dt.AddColumn("TRIGGER_MESSAGE", Resources.TRIGGER_MESSAGE, DataTableDataTypes.String, this.SummaryReportModel.TriggerMessage);
            }
            AddRow(dt, item);
          }
          catch (Exception e)
          {
            Log(e);
          }
        }

        // Sorting uses the column and direction from the options model only when one exists.
        if (groupOptionsModel != null)
        {
          dt.Sort(groupOptionsModel.ColumnsModel.SortByColumn, groupOptionsModel.ColumnsModel.SortDirection);
        }

        groupModel.DataTable = dt;
        contentModel.GroupModels.Add(groupModel);
      }
    }

    private void SortByTemplateType(SummaryReportContentModel contentModel, List<SummaryReportResultModel> resultModels)
    {
      // Groups on SubType, while the group title and options come from the first item's Type, so
      // every subtype group of one type shares that type's options.
      var groupedResults = resultModels.GroupBy((i) => new { SubType = i.Template.SubType });
      foreach (var group in groupedResults)
      {
        SummaryReportGroupModel groupModel = null;
        DataTableEx dt = null;
        SummaryReportGroupOptionsModel groupOptionsModel = null;
        foreach (var item in group)
        {
          if (groupModel == null)
          {
            // Group model, options and table are each set from the group's first item only.
            groupModel = new SummaryReportGroupModel(item.Template.Type, item.Template.TypeModel.DisplayType);
          }

          if (groupOptionsModel == null)
          {
            groupOptionsModel = this.SummaryReportModel.GetTemplateOptionsModel(item.Template.Type);
          }

          if (dt == null)
          {
            dt = new DataTableEx(item.Template.TypeModel.DisplayType);
            dt.AddColumn("LEVEL_IMAGE", Resources.LEVEL_IMAGE, DataTableDataTypes.ResultImage, this.SummaryReportModel.StatusImage);
            dt.AddColumn("RUNNING", Resources.RUNNING, DataTableDataTypes.Boolean, this.SummaryReportModel.IsRunning);
            dt.AddColumn("STATUS", Resources.STATUS, DataTableDataTypes.String, this.SummaryReportModel.Status);
            dt.AddColumn("HOST", Resources.HOST, DataTableDataTypes.String, this.SummaryReportModel.Host);
            dt.AddColumn("TEMPLATE", Resources.TEMPLATE, DataTableDataTypes.String, this.SummaryReportModel.Template);
            foreach (var c in item.Template.GetSummaryDataColumns(groupOptionsModel))
            {
              dt.AddColumn(c);
            }

            dt.AddColumn("TIME", Resources.TIME, DataTableDataTypes.DateTime, this.SummaryReportModel.LastTime);
            dt.AddColumn("DURATION", Resources.DURATION, DataTableDataTypes.Duration, this.SummaryReportModel.Duration);
            dt.AddColumn("NEXT_TIME", Resources.NEXT_TIME, DataTableDataTypes.DateTime, this.SummaryReportModel.NextTime);
            dt.AddColumn("MESSAGE", Resources.MESSAGE, DataTableDataTypes.String, this.SummaryReportModel.Message);
            dt.AddColumn("TRIGGER_MESSAGE", Resources.TRIGGER_MESSAGE, DataTableDataTypes.String, this.SummaryReportModel.TriggerMessage);
          }
          AddRow(dt, item);
        }

        // As in the template layout, the table keeps insertion order when no options model exists.
        if (groupOptionsModel != null)
        {
          dt.Sort(groupOptionsModel.ColumnsModel.SortByColumn, groupOptionsModel.ColumnsModel.SortDirection);
        }

        if (groupModel != null)
        {
          groupModel.DataTable = dt;
          contentModel.GroupModels.Add(groupModel);
        }
      }
    }

    /// <summary>
    /// Adds one row for an entry, tagging it with the host and template ids.
    /// </summary>
    private void AddRow(DataTableEx dt, SummaryReportResultModel entry)
    {
      // Cancelled results add no row, so a group whose entries are all cancelled ends up with an
      // empty table.
      if (entry.ResultModel.State == ResultState.Cancel)
      {
        return;
      }
      // ToRow fills cells for the columns already on the table, so columns must be added before
      // any row.
      var columns = entry.ToRow(dt);
      var rr = new DataRowEx(dt, columns);
      // The ids are stored as extended properties, not columns, so a row can be traced back to its
      // pair without showing them.
      rr.SetExtendedProperty("HostId", entry.HostId);
      rr.SetExtendedProperty("TemplateId", entry.TemplateId);
      dt.AddRow(rr);
    }

    /// <summary>
    /// Picks the log repository matching the template subtype and records count and date-range
    /// metadata for the live log. If the subtype is not listed, or the result is not the expected
    /// model type, only empty archive-named metadata is added instead.
    /// </summary>
    private void AddLogConsolidationTemplateOptionsColumnValues(SummaryReportGroupOptionsModel optionsModel, SummaryReportResultModel resultModel)
    {
      switch (resultModel.TemplateSubType)
      {
        case TemplateSubTypes.EventLog:
          if (AddEventLogConsolidationTemplateOptionsColumnValues(optionsModel, resultModel))
          {
            return;
          }
          break;

        case TemplateSubTypes.Syslog:
          if (AddSyslogConsolidationTemplateOptionsColumnValues(optionsModel, resultModel))
          {
            return;
          }
          break;

        case TemplateSubTypes.TextApacheAccessLog:
        case TemplateSubTypes.TextCustomLog:
        case TemplateSubTypes.TextApacheErrorLog:
          if (AddTextLogConsolidationTemplateOptionsColumnValues(optionsModel, resultModel))
          {
            return;
          }
          break;

        case TemplateSubTypes.GraphAuditLog:
          if (AddGraphAuditLogConsolidationTemplateOptionsColumnValues(optionsModel, resultModel))
          {
            return;
          }
          break;

        case TemplateSubTypes.SnmpTrap:
          if (AddSnmpTrapConsolidationTemplateOptionsColumnValues(optionsModel, resultModel))
          {
            return;
          }
          break;
      }
      AddEmptyMetaData(optionsModel, resultModel.ResultModel, true);
    }

    private bool AddEventLogConsolidationTemplateOptionsColumnValues(SummaryReportGroupOptionsModel optionsModel, SummaryReportResultModel resultModel)
    {
      var host = resultModel.Host;
      var state = resultModel.ResultModel as EventLogConsolidationItemResultModel;
      if (state != null)
      {
        // The result's Key selects which event log repository is opened for this host.
        var fn = state.Key;

        using (var repo = EventLogRepositoryFactory.Create(host.Name, fn, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, state, false);
        }
        return true;
      }
      return false;
    }
    private bool AddSyslogConsolidationTemplateOptionsColumnValues(SummaryReportGroupOptionsModel optionsModel, SummaryReportResultModel resultModel)
    {
      var host = resultModel.Host;
      var state = resultModel.ResultModel as SyslogConsolidationResultModel;
      if (state != null)
      {
        using (var repo = SyslogRepositoryFactory.Create(host.Name, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, state, false);
        }
        return true;
      }
      return false;
    }

    private bool AddTextLogConsolidationTemplateOptionsColumnValues(SummaryReportGroupOptionsModel optionsModel, SummaryReportResultModel resultModel)
    {
      var host = resultModel.Host;
      var template = resultModel.Template;
      var state = resultModel.ResultModel as TextLogConsolidationItemResultModel;

      if (state != null)
      {
        // The saved result holds the physical file name; a non-empty logical file name from the
        // template's item model, found by the same Key, takes its place.
        var fn = state.FileName;

        // Hack because not saved logical filename with state.
        if (template.TypeModel is LogConsolidationModel tm && tm.TypeModel is TextLogConsolidationModel tcm)
        {
          TextLogConsolidationItemModel tcim;
          if ((tcim = tcm.GetItemModel(state.Key)) != null && !String.IsNullOrEmpty(tcim.LogicalFileName))
          {
            fn = tcim.LogicalFileName;
          }
        }

        using (var repo = TextLogRepositoryFactory.Create(host.Name, fn, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, state, false);
        }
        return true;
      }
      return false;
    }

    private bool AddGraphAuditLogConsolidationTemplateOptionsColumnValues(SummaryReportGroupOptionsModel optionsModel, SummaryReportResultModel resultModel)
    {
      var host = resultModel.Host;
      var state = resultModel.ResultModel as GraphAuditLogConsolidationItemResultModel;
      if (state != null)
      {
        var key = state.Key;
        using (var repo = GraphAuditLogRepositoryFactory.Create(host.Name, key, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, state, false);
        }
        return true;
      }
      return false;
    }

    private bool AddSnmpTrapConsolidationTemplateOptionsColumnValues(SummaryReportGroupOptionsModel optionsModel, SummaryReportResultModel resultModel)
    {
      var host = resultModel.Host;
      var state = resultModel.ResultModel as SnmpTrapConsolidationResultModel;
      if (state != null)
      {
        using (var repo = SnmpTrapRepositoryFactory.Create(host.Name, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, state, false);
        }
        return true;
      }
      return false;
    }


    /// <summary>
    /// Adds metadata for both the live and the archive repository, choosing the store by the result
    /// model's runtime type. Repositories are opened and disposed one after another, live first.
    /// </summary>
    private void AddLogRetentionTemplateOptionsColumnValues(SummaryReportGroupOptionsModel optionsModel, SummaryReportResultModel resultModel)
    {
      var host = resultModel.Host;
      var template = resultModel.Template;

      // The specific retention types are tested in order; the BaseKeyResultModel branch below
      // catches any other result of that base type.
      if (resultModel.ResultModel is EventLogRetentionResultModel elrm)
      {
        using (var repo = EventLogRepositoryFactory.Create(host.Name, elrm.Key, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, elrm, false);
        }


        // Need to create archive repo every time, so when archive is finished it will have the updated result.
        using (var repo = EventLogRepositoryFactory.CreateArchive(host.Name, elrm.Key, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, elrm, true);
        }
      }

      else if (resultModel.ResultModel is SyslogRetentionResultModel srrm)
      {
        using (var repo = SyslogRepositoryFactory.Create(host.Name, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, srrm, false);
        }

        using (var repo = SyslogRepositoryFactory.CreateArchive(host.Name, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, srrm, true);
        }
      }

      else if (resultModel.ResultModel is TextLogRetentionResultModel trrm)
      {
        var fn = trrm.FileName;

        // Hack because not saved logical filename with state.
        if (template.TypeModel is LogConsolidationModel tm && tm.TypeModel is TextLogConsolidationModel tcm)
        {
          TextLogConsolidationItemModel tcim;
          if ((tcim = tcm.GetItemModel(trrm.Key)) != null && !String.IsNullOrEmpty(tcim.LogicalFileName))
          {
            fn = tcim.LogicalFileName;
          }
        }

        using (var repo = TextLogRepositoryFactory.Create(host.Name, fn, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, trrm, false);
        }
        using (var repo = TextLogRepositoryFactory.CreateArchive(host.Name, fn, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, trrm, true);
        }
      }

      else if (resultModel.ResultModel is GraphAuditLogRetentionResultModel gaetmrm)
      {
        using (var repo = GraphAuditLogRepositoryFactory.Create(host.Name, gaetmrm.Key, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, gaetmrm, false);
        }
        using (var repo = GraphAuditLogRepositoryFactory.CreateArchive(host.Name, gaetmrm.Key, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, gaetmrm, true);
        }
      }

      else if (resultModel.ResultModel is BaseKeyResultModel snrm)
      {
        // Any other BaseKeyResultModel result is read from the SNMP trap repositories of the host.
        using (var repo = SnmpTrapRepositoryFactory.Create(host.Name, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, snrm, false);
        }

        using (var repo = SnmpTrapRepositoryFactory.CreateArchive(host.Name, this.logger, this.cts.Token))
        {
          this.AddConsolidationMetaData(optionsModel, repo, snrm, true);
        }
      }

      else
      {
        // Unknown result types get empty placeholders for both live and archive names, so the
        // table cells for both stay blank.
        AddEmptyMetaData(optionsModel, resultModel.ResultModel, false);
        AddEmptyMetaData(optionsModel, resultModel.ResultModel, true);
      }
    }

    /// <summary>
    /// Reads entry count, oldest and newest entry times and optionally yesterday's count from a log
    /// repository, and stores them in the result's MetaData under resource-named keys. The keys use
    /// either live or archive names. Only the values whose columns are enabled are queried from the
    /// repository.
    /// </summary>
    private void AddConsolidationMetaData<T>(SummaryReportGroupOptionsModel optionsModel, IRepositoryLog<T> logRep, BaseResultModel rm, bool isArchive) where T : BaseEntry
    {
      var dateRangeName = isArchive ? Resources.ARCHIVE_DATE_RANGE : Resources.DATE_RANGE;
      var dateDaysName = isArchive ? Resources.ARCHIVE_DAYS : Resources.DAYS;
      var countName = isArchive ? Resources.ARCHIVE_COUNT : Resources.COUNT;
      var dailyAverageName = isArchive ? Resources.ARCHIVE_DAILY_AVERAGE : Resources.DAILY_AVERAGE;
      // A column missing from the options counts as enabled, so it is queried, while
      // COUNT_YESTERDAY defaults to off and never applies to archives.
      var hasDateRange = optionsModel.ColumnsModel.GetFromName(dateRangeName)?.Enabled ?? true;
      var hasDateDays = optionsModel.ColumnsModel.GetFromName(dateDaysName)?.Enabled ?? true;
      var hasCount = optionsModel.ColumnsModel.GetFromName(countName)?.Enabled ?? true;
      var hasDailyAverage = optionsModel.ColumnsModel.GetFromName(dailyAverageName)?.Enabled ?? true;
      // Yesterday's count is looked up by key while the other columns are looked up by resource
      // name.
      var hasCountYesterday = !isArchive && (optionsModel.ColumnsModel.GetFromKey("COUNT_YESTERDAY")?.Enabled ?? false);

      int? count = null;
      int? countYesterday = null;
      int? days = null;
      DateTime? oldestDate = null;
      DateTime? newestDate = null;
      try
      {
        // MetaData is created on first use so several calls for live and archive can add to one
        // dictionary.
        if (rm.MetaData == null)
        {
          rm.MetaData = new Dictionary<string, object> { };
        }

        if (hasCount || hasDailyAverage)
        {
          // The daily average also needs the count, so the count is read when either column is
          // enabled.
          count = logRep.GetEntryCount();
        }

        if (hasDateRange || hasDailyAverage)
        {
          var ticksOldest = logRep.GetOldestDateTime();
          // A DateTime with zero ticks is treated as no oldest entry, which leaves the date range
          // and day count empty.
          if (ticksOldest.Ticks > 0)
          {
            oldestDate = ticksOldest;
          }

          BaseEntry entryLatest = logRep.GetLastEntry();
          if (entryLatest != null)
          {
            newestDate = entryLatest.DateTime;
          }

          if (oldestDate.HasValue && newestDate.HasValue)
          {
            // Whole days between oldest and newest, plus one: a span of 2.5 days gives (int)3.5,
            // so 3, and entries on a single instant give 1.
            days = ((int)(new TimeSpan(newestDate.Value.Ticks - oldestDate.Value.Ticks).TotalDays + 1));
          }
        }

        if (hasCountYesterday)
        {
          countYesterday = logRep.GetCountYesterday();
        }
      }
      catch (Exception ex)
      {
        // Repository failures are logged, and the keys below are still written using whatever
        // values were read before the failure.
        this.logger.Log(Level.Error, ex.Message);
      }

      if (hasDateRange)
      {
        // The range text lists the newest date first, then the oldest, as short date strings.
        String range = !oldestDate.HasValue || !newestDate.HasValue ? null : ((DateTime)newestDate).ToShortDateString() + " - " + ((DateTime)oldestDate).ToShortDateString();
        rm.MetaData.Add(dateRangeName, range);
      }
      else
      {
        rm.MetaData.Add(dateRangeName, null);
      }

      if (hasDateDays)
      {
        rm.MetaData.Add(dateDaysName, days ?? null);
      }
      else
      {
        rm.MetaData.Add(dateDaysName, null);
      }

      if (hasCount)
      {
        // The count key is set or overwritten; the other keys use Dictionary.Add, which throws
        // ArgumentException if the same key was already added for this result.
        if (rm.MetaData.ContainsKey(countName))
        {
          rm.MetaData[countName] = count ?? null;
        }
        else
        {
          rm.MetaData.Add(countName, count ?? null);
        }
      }
      else if (rm.MetaData.ContainsKey(countName))
      {
        rm.MetaData[countName] = null;
      }
      else
      {
        rm.MetaData.Add(countName, null);
      }

      if (hasDailyAverage)
      {
        if (count.HasValue && days.HasValue)
        {
          // Integer division rounds down: 100 entries over 3 days gives 33.
          var average = days > 0 ? (int)count / (int)days : 0;
          rm.MetaData.Add(dailyAverageName, average);
        }
        else
        {
          rm.MetaData.Add(dailyAverageName, null);
        }
      }
      else
      {
        rm.MetaData.Add(dailyAverageName, null);
      }

      // Yesterday's count is written only when enabled, unlike the four main keys, which are
      // always written, possibly as null.
      if (hasCountYesterday)
      {
        rm.MetaData.Add(Resources.COUNT_YESTERDAY, countYesterday);
      }
    }

    /// <summary>
    /// Adds null entries for each enabled metadata column so those cells exist but stay blank.
    /// Unlike AddConsolidationMetaData, disabled columns get no key at all.
    /// </summary>
    private void AddEmptyMetaData(SummaryReportGroupOptionsModel optionsModel, BaseResultModel resultModel, bool isArchive)
    {
      if (resultModel.MetaData == null)
      {
        resultModel.MetaData = new Dictionary<string, object> { };
      }

      var dateRangeName = isArchive ? Resources.ARCHIVE_DATE_RANGE : Resources.DATE_RANGE;
      var dateDaysName = isArchive ? Resources.ARCHIVE_DAYS : Resources.DAYS;
      var countName = isArchive ? Resources.ARCHIVE_COUNT : Resources.COUNT;
      var dailyAverageName = isArchive ? Resources.ARCHIVE_DAILY_AVERAGE : Resources.DAILY_AVERAGE;
      var hasDateRange = optionsModel.ColumnsModel.GetFromName(dateRangeName)?.Enabled ?? true;
      var hasDateDays = optionsModel.ColumnsModel.GetFromName(dateDaysName)?.Enabled ?? true;
      var hasCount = optionsModel.ColumnsModel.GetFromName(countName)?.Enabled ?? true;
      var hasDailyAverage = optionsModel.ColumnsModel.GetFromName(dailyAverageName)?.Enabled ?? true;
      var hasCountYesterday = optionsModel.ColumnsModel.GetFromKey("COUNT_YESTERDAY")?.Enabled ?? false;

      // Each key is added with Dictionary.Add, so calling this twice with the same isArchive for
      // one result would throw.
      if (hasDateRange)
      {
        resultModel.MetaData.Add(dateRangeName, null);
      }

      if (hasDateDays)
      {
        resultModel.MetaData.Add(dateDaysName, null);
      }

      if (hasCount)
      {
        resultModel.MetaData.Add(countName, null);
      }

      if (hasDailyAverage)
      {
        resultModel.MetaData.Add(dailyAverageName, null);
      }

      if (!isArchive && hasCountYesterday)
      {
        resultModel.MetaData.Add(Resources.COUNT_YESTERDAY, null);
      }
    }

    /// <summary>
    /// AddMetaData
    /// We use the meta data property in the result model to transfer extra values from the result model to
    /// the data table rows.
    /// </summary>
    /// <param name="resultModel">SummaryReportResultModel</param>
    /// <returns>Task</returns>
    public Task AddMetaData(SummaryReportResultModel resultModel)
    {
      // The options model is read on the calling thread; the repository and history reads run on
      // the thread pool.
      var optionsModel = this.SummaryReportModel.GetTemplateOptionsModel(resultModel.Template.Type);
      // Any exception, such as a repository that cannot be opened, is logged inside the task, so
      // the returned task always completes normally.
      return Task.Run(
        () =>
        {
          try
          {
            switch (resultModel.Template.Type)
            {
              case TemplateTypes.LogConsolidation:
              case TemplateTypes.WmiMonitorMemoryUsage:
                this.AddLogConsolidationTemplateOptionsColumnValues(optionsModel, resultModel);
                break;

              case TemplateTypes.LogRetention:
                this.AddLogRetentionTemplateOptionsColumnValues(optionsModel, resultModel);
                break;

              case TemplateTypes.MonitorCpuUsage:
                this.AddCpuTemplateOptionsColumnValues(optionsModel, resultModel);
                break;

              case TemplateTypes.MonitorMemoryUsage:
                this.AddMemoryTemplateOptionsColumnValues(optionsModel, resultModel);
                break;
            }

          }
          catch (Exception ex)
          {
            logger.Log(Level.Error, ex.Message);
          }
        }
      );
    }
    private void AddCpuTemplateOptionsColumnValues(SummaryReportGroupOptionsModel optionsModel, SummaryReportResultModel resultModel)
    {
      // The CPU history chart is built only when a GRAPH column exists and is enabled; a missing
      // column means no chart.
      var histColumn = optionsModel.ColumnsModel.GetFromKey("GRAPH");
      if (!(histColumn?.Enabled ?? false))
      {
        return;
      }

      var rm = resultModel.ResultModel as CpuMonitorResultModel;
      if (rm != null)
      {
        if (rm.MetaData == null)
        {
          rm.MetaData = new Dictionary<string, object> { };
        }

        // Only history samples with the same instance Key as the current result are charted, so
        // each row's chart matches its own instance.
        var instance = rm.Key;
        var chartModel = new ChartModel() { Title = rm.Key, YAxixTitle = Resources.PERCENT, DataType = DataTableDataTypes.UInt16 };
        // History is read for this host and template pair and then thinned by Sample before
        // charting.
        foreach (var result in MonitorsObject.Instance.GetHistory(this, resultModel.Host.Id, resultModel.Template.Id, false, true, true, true, false, -1).Sample())
        {
          var m = result.ResultModel as CpuMonitorResultModel;
          if (m != null && m.IsDataValid && m.Key == instance)
          {
            chartModel.Add(result.StartTime, new VariableModel(instance, m.Value));
          }
        }

        // The chart is stored under the column's display name, which the row builder reads as the
        // cell value.
        rm.MetaData.Add(histColumn.Name, chartModel);
      }
    }

    /// <summary>
    /// Same as the CPU chart but charts PercentUsed from memory results; history is requested with
    /// the host and template ids as a two-element array.
    /// </summary>
    private void AddMemoryTemplateOptionsColumnValues(SummaryReportGroupOptionsModel optionsModel, SummaryReportResultModel resultModel)
    {
      var histColumn = optionsModel.ColumnsModel.GetFromKey("GRAPH");
      if (!(histColumn?.Enabled ?? false))
      {
        return;
      }

      var rm = resultModel.ResultModel as MemoryMonitorResultModel;
      if (rm != null)
      {
        if (rm.MetaData == null)
        {
          rm.MetaData = new Dictionary<string, object> { };
        }

        var instance = rm.Key;
        var chartModel = new ChartModel() { Title = rm.Key, YAxixTitle = Resources.PERCENT, DataType = DataTableDataTypes.UInt16 };
        // The chart's variable name comes from each sample's Key, which the check above makes
        // equal to this result's Key.
        foreach (var result in MonitorsObject.Instance.GetHistory(this, new uint[] { resultModel.Host.Id, resultModel.Template.Id }, false, true, true, true, false, -1).Sample())
        {
          var m = result.ResultModel as MemoryMonitorResultModel;
          if (m != null && m.IsDataValid && m.Key == instance)
          {
            chartModel.Add(result.StartTime, new VariableModel(m.Key, m.PercentUsed));
          }
        }

        rm.MetaData.Add(histColumn.Name, chartModel);
      }
    }
  }
}
