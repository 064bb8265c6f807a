/*
 * Builds a hash check report from repository logs gathered from two sources. One source is the
 * monitored logs on the hosts assigned to the report, under the primary data provider; the other
 * is the report's explicit items. GetEntries serves one interactive paged read into ReadResponse.
 * Process reads every log in full into the entries field, newest first, for
 * CreateCompleteActionData. Both paths pass each log's rows through FilterResults, and both log a
 * failing log and go on with the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using XPlatformShared;

namespace ServerManagerService {
    public class HashCheckReport : BaseLogReport<HashCheckReportModel, HashCheckEntry> {
        /// <summary>
        /// Replaced on each GetEntries call; null before the first one.
        /// </summary>
        public TableReadResponse ReadResponse { get; private set; }
        private HashCheckEntry[] entries;
        public HashCheckReport(ReportModel reportModel, DateTime startDateTime, 
            ISenderLogger logger) : base(reportModel, startDateTime, logger) { }
        
        public override ActionData CreateCompleteActionData(SResultModel result) {
            return new HashCheckReportActionData(ExecutableState.Completed, this) {
                Entries = this.entries
            };
        }

        public List<GenericRepositoryId> GetRepositoryLogIds() {
            var ids = new List<GenericRepositoryId>();
            // Monitored logs always use the primary data provider, while explicit items carry
            // their own provider id.
            var dataProviderModel = DataProvidersObject.Instance.dat.PrimaryModel;
            var hosts = HostsObject.Instance.GetAssignedHostTree(Model);
            var repositoryLogs = MonitorsObject.Instance.GetRepositoryLogs(dataProviderModel, hosts);
            foreach (var repositoryLog in repositoryLogs) {
                ids.Add(new GenericRepositoryId(dataProviderModel, repositoryLog.Host, repositoryLog.Log,
                    repositoryLog.LogType));
            }

            // add explicit model items
            foreach (var item in TypeModel.ExplicitModels.Items) {
                // An explicit item whose provider id does not resolve is skipped, and the two
                // sources are appended without removing duplicates.
                var dataProviderModel2 = DataProvidersObject.Instance.Get(item.DataProviderId, false);
                if (dataProviderModel2 != null) {
                    ids.Add(new GenericRepositoryId(dataProviderModel2, item.Host, item.Log, item.LogType));
                }
            }

            return ids;

        }

        public void GetEntries(object sender, HashCheckReaderParams readerParams) {
            TypeModel.DateCriteriaModel.UpdateTimes(DateTime.Now);
            // ** initialize the ReadResponse. Do this before time intensive query and fetching of repositoryLogs due to controller needing initial state of response model or it will return empty response
            ReadResponse = new TableReadResponse { AutoAdvance = readerParams.AutoAdvance, Clear = true };
            var repositoryLogIds = GetRepositoryLogIds();
            if (repositoryLogIds.Count > 1) {
                // paging not support for multiple logs because full results need to be sorted
                readerParams.AutoAdvance = false;
            }

            // queries
            var entries = new List<HashCheckEntry>();
            foreach (var repositoryLog in repositoryLogIds) {
                ThrowIfCancellationRequested();
                try {
                    // LogType is passed as its integer value.
                    var res = LogRepositoryObject.Instance.GetHashCheckEntries(
                        sender, repositoryLog.DataProviderModel.Id, repositoryLog.Host, repositoryLog.Log, (int)repositoryLog.LogType,
                        readerParams);

                    var results = new List<HashCheckEntry>();
                    ProcessPagedResults(res.Items, results);
                    // Paging figures are merged across logs: CurrentPage, TotalPages and
                    // PageLatestDT take the maximum, TotalEntryCount is summed and PageOldestDT
                    // takes the minimum, with zero Ticks meaning not yet set.
                    if (ReadResponse.CurrentPage < res.CurrentPage) {
                        ReadResponse.CurrentPage = res.CurrentPage;
                    }
                    ReadResponse.TotalEntryCount += res.TotalEntryCount;
                    if (res.TotalPages > ReadResponse.TotalPages) {
                        ReadResponse.TotalPages = res.TotalPages;
                    }
                    if (res.PageLatestDT > ReadResponse.PageLatestDT) {
                        ReadResponse.PageLatestDT = res.PageLatestDT;
                    }
                    if (ReadResponse.PageOldestDT.Ticks == 0 || res.PageOldestDT < ReadResponse.PageOldestDT) {
                        ReadResponse.PageOldestDT = res.PageOldestDT;
                    }
                    // Filtering comes after the paging figures are merged, so TotalEntryCount
                    // counts rows before filtering and can exceed the rows placed in the table.
                    var filteredResults = FilterResults(results);
                    entries.AddRange(filteredResults);
                } catch (Exception ex) {
                    Log(Level.Error, $"{Resources.PATH}: {repositoryLog}  {Resources.ERROR}: {ex.Message}");
                }
            }
            // Built from the column items even when no rows remain; State becomes Success
            // regardless of per-log errors.
            ReadResponse.DataTable = DataTableExtensions.CreateTableFromRows<HashCheckEntry>(Model.Name, TypeModel.ColumnsModel.Columns.Items, entries);
            ReadResponse.State = LogReaderStates.Success;
        }

        public override void Process() {
            var entries = new List<HashCheckEntry>();
            TypeModel.DateCriteriaModel.UpdateTimes(DateTime.Now);
            Log(Level.Info, $"{Resources.STARTING}  {Resources.DATE_RANGE}: {TypeModel.DateCriteriaModel}");
            foreach (var repositoryLog in GetRepositoryLogIds()) {
                ThrowIfCancellationRequested();
                try {
                    Log(Level.Info, $"{Resources.REPORT_LOG_REPOSITORY_QUERY}  {Resources.PATH}: {repositoryLog}");
                    using (IRepositoryHashCheck repository = HashCheckRepositoryFactory.Create(
                        repositoryLog.Host, repositoryLog.Log, repositoryLog.LogType, repositoryLog.DataProviderModel, this, cts.Token)) {
                        var res = new List<HashCheckEntry>();
                        // The GetEntries overload taking a repository and a list fills res, and
                        // the count logged below is that unfiltered count.
                        GetEntries(repository, res);
                        var filteredResults = FilterResults(res);
                        entries.AddRange(filteredResults);
                        Log(Level.Info, $"{Resources.REPORT_LOG_REPOSITORY_QUERY_COMPLETE}  {Resources.HOST}: {repositoryLog.Host}  {Resources.LOG}: {repositoryLog.Log}  {Resources.COUNT}: {res.Count}");
                    }
                } catch (Exception e) {
                    Log(Level.Error, e.Message);
                }
            }
            // The field is replaced only after every log is read, so a cancelled run leaves the
            // previous result in place.
            this.entries = entries.OrderByDescending(i => i.DateTime).ToArray();
        }

        /// <summary>
        /// HideInfoResults takes precedence when both flags are set and keeps only non-OK rows.
        /// HideErrorResults keeps only OK rows, and with neither flag set the same list is returned
        /// unfiltered.
        /// </summary>
        private List<HashCheckEntry> FilterResults(List<HashCheckEntry> results) {
            if (TypeModel.HideInfoResults) {
                return results.Where(i => i.HashStatus != HashStatusTypes.OK).ToList();
            }
            if (TypeModel.HideErrorResults) {
                return results.Where(i => i.HashStatus == HashStatusTypes.OK).ToList();
            }

            return results;
        }

        protected override bool IsEmpty() {
            // Null means no Process run has completed yet.
            return entries == null || entries.Length == 0;
        }
    }
}
