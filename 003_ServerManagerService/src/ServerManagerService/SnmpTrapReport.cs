/*
 * Builds an SNMP trap report by reading entries from log repositories, one source per data
 * provider and host. GetRepositoryLogIds lists these sources: hosts assigned to the report use the
 * primary data provider, and explicit logs use their own. Process opens each source through
 * SnmpTrapRepositoryFactory, collects its entries and stores them newest first in `entries`, which
 * CreateCompleteActionData and IsEmpty read. GetEntries is a separate paged read through
 * LogRepositoryObject that merges each source's paging figures into
 * SnmpTrapRepositoryReadResponse. In both, cancellation is checked before each source, and an
 * error on one source is logged while the rest still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XPlatformShared;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;

namespace ServerManagerService
{
    public class SnmpTrapReport : BaseLogReport<SnmpTrapReportModel, SnmpTrapEntry>
    {
        /// <summary>
        /// Null until Process finishes; IsEmpty treats null and an empty array alike.
        /// </summary>
        private SnmpTrapEntry[] entries;

        public TableReadResponse SnmpTrapRepositoryReadResponse { get; private set; }

        public SnmpTrapReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger)
            : base(reportModel, startDateTime, logger)
        { }

        public override ActionData CreateCompleteActionData(SResultModel result)
        {
            // Hands over whatever Process last stored, which may be null if it never ran.
            return new SnmpTrapReportActionData(ExecutableState.Completed, this) { Entries = entries };
        }

        public List<SnmpTrapRepositoryId> GetRepositoryLogIds()
        {
            var list = new List<SnmpTrapRepositoryId>();
            var model = DataProvidersObject.Instance.dat.PrimaryModel;
            foreach (var host in HostsObject.Instance.GetAssignedHostTree(Model))
            {
                list.Add(new SnmpTrapRepositoryId(model, host.Name));
            }

            // Add explicit logs.
            foreach (var repositoryLogModel in TypeModel.ExplicitModels.Items)
            {
                // Passing false avoids an exception; explicit logs whose data provider can't be
                // found are skipped.
                var dataProviderModel = DataProvidersObject.Instance.Get(repositoryLogModel.DataProviderId, false);
                if (!(dataProviderModel is null))
                    list.Add(new SnmpTrapRepositoryId(dataProviderModel, repositoryLogModel.Host));
            }

            return list;
        }

        public void GetEntries(object sender, SnmpTrapReaderParams readerParams)
        {
            // Date limits are refreshed against the current time before each read.
            TypeModel.DateCriteriaModel.UpdateTimes(DateTime.Now);
            var snmpTrapRepositoryReadResponse = new TableReadResponse();
            snmpTrapRepositoryReadResponse.AutoAdvance = readerParams.AutoAdvance;
            snmpTrapRepositoryReadResponse.Clear = true;
            // The response is published first, and the loop then updates it through the property.
            SnmpTrapRepositoryReadResponse = snmpTrapRepositoryReadResponse;
            var ids = GetRepositoryLogIds();
            // Do not page through 2 rep.
            if (ids.Count > 1)
                readerParams.AutoAdvance = false;
            // Entries from every source are gathered here before the table is built.
            var list = new List<SnmpTrapEntry>();
            foreach (var repositoryId in ids)
            {
                ThrowIfCancellationRequested();
                // Every entry from this source is tagged with a log model naming its data provider
                // and host.
                var logModel = new LogRepositoryLogModel(repositoryId.DataProviderModel.Id, LogTypes.SnmpTrap, repositoryId.Host, "SNMP Traps");
                try
                {
                    var readResponse = LogRepositoryObject.Instance.GetSnmpTrapEntries(sender,
                        repositoryId.DataProviderModel.Id, repositoryId.Host, readerParams, true);
                    var results = new List<SnmpTrapEntry>();
                    ProcessPagedResults(readResponse.Items, results);
                    // The merged paging uses the highest current page and highest total page
                    // count, the sum of entry counts, the latest newest date and the earliest
                    // oldest date. For example, sources with 40 and 25 entries over 2 and 1 pages
                    // give 65 entries over 2 pages.
                    if (SnmpTrapRepositoryReadResponse.CurrentPage < readResponse.CurrentPage)
                        SnmpTrapRepositoryReadResponse.CurrentPage = readResponse.CurrentPage;
                    SnmpTrapRepositoryReadResponse.TotalEntryCount += readResponse.TotalEntryCount;
                    if (readResponse.TotalPages > SnmpTrapRepositoryReadResponse.TotalPages)
                        SnmpTrapRepositoryReadResponse.TotalPages = readResponse.TotalPages;
                    if (readResponse.PageLatestDT > SnmpTrapRepositoryReadResponse.PageLatestDT)
                        SnmpTrapRepositoryReadResponse.PageLatestDT = readResponse.PageLatestDT;
                    // Zero ticks mark the oldest date as not yet set, so the first source always
                    // fills it.
                    if (SnmpTrapRepositoryReadResponse.PageOldestDT.Ticks == 0 ||
                        readResponse.PageOldestDT < SnmpTrapRepositoryReadResponse.PageOldestDT)
                        SnmpTrapRepositoryReadResponse.PageOldestDT = readResponse.PageOldestDT;
                    foreach (var result in results)
                        result.LogRepositoryLogModel = logModel;
                    list.AddRange(results);
                }
                catch (Exception e)
                {
                    // The failed source is logged by its full path and the loop moves on to the
                    // next one.
                    Log(Level.Error, Resources.PATH + ": " + repositoryId.FullName + "  " + Resources.ERROR + ": " +
                                     e.Message);
                }
            }

            // Rows go into the table in collection order; they are not sorted by date here, unlike
            // in Process.
            SnmpTrapRepositoryReadResponse.DataTable = DataTableExtensions.CreateReportTableFromRows(Model.Name,
                TypeModel.ColumnsModel, LogTypes.SnmpTrap, list);
            // The state is set to complete even when some sources failed.
            SnmpTrapRepositoryReadResponse.State = LogReaderStates.Complete;
        }

        // ReSharper disable once FunctionComplexityOverflow
        public override void Process()
        {
            var list = new List<SnmpTrapEntry>();
            TypeModel.DateCriteriaModel.UpdateTimes(DateTime.Now);
            Log(Level.Info,
                $"{Resources.STARTING}  {Resources.DATE_RANGE}: {TypeModel.DateCriteriaModel}");
            var ids = GetRepositoryLogIds();
            foreach (var repositoryId in ids)
            {
                ThrowIfCancellationRequested();
                try
                {
                    Log(Level.Info,
                        $"{Resources.REPORT_LOG_REPOSITORY_QUERY}  {Resources.PATH}: {repositoryId.FullName}");
                    using (var repository = SnmpTrapRepositoryFactory.Create(repositoryId.Host,
                        repositoryId.DataProviderModel, this, cts.Token))
                    {
                        // The count before the call gives how many entries this source added; 10
                        // before and 17 after logs 7.
                        var count = list.Count;
                        GetEntries(repository, list);
                        Log(Level.Info, $"{Resources.REPORT_LOG_REPOSITORY_QUERY_COMPLETE}  {Resources.HOST}: {repositoryId.Host}  {Resources.COUNT}: {list.Count - count}");
                    }
                }
                catch (Exception e)
                {
                    Log(Level.Error, e.Message);
                }
            }

            // Replaces any earlier result with all collected entries sorted newest first.
            entries = list.OrderByDescending(i => i.DateTime).ToArray();
        }

        protected override bool IsEmpty()
        {
            return entries is null || entries.Length == 0;
        }
    }
}
