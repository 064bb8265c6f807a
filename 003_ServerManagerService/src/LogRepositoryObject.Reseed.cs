/*
 * Rebuilds a stored event log by copying it through a temporary log and back. DownloadLog walks
 * the repository logs behind an event-log report and downloads each one, so one failing log does
 * not stop the rest. Reseed resolves the data provider, host and consolidation template, then
 * locks the monitor state for that host and template and dispatches by log type. ReseedEventLog
 * copies every entry into a log named with a "_reseed" suffix, deletes the original, recreates it
 * empty and copies everything back, then deletes the temporary log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerService;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;
using Level = XPlatformShared.Level;
using Resources = ServerManagerLibrary.Resources;

//*** class LogRepositoryObject
public partial class LogRepositoryObject : ObjectImplementationBase, ILogRepositoryObject
{
    /// <summary>
    /// Progress callback shape: a severity level, a message and an integer progress value.
    /// </summary>
    public delegate void OnProgressDelegate(object sender, Level level, string message, int progress);

    public delegate void OnProgressLogCompleteDelegate(
        object sender, 
        LogRepositoryLogModel model);

    //*** DownloadLog
    public async Task DownloadLog(object sender, uint reportId, bool verbose)
    {
        var reportModel = ReportsObject.Instance.Get(reportId, true);
        // The report is built with the current time and this repository, and it supplies the
        // repository log ids walked below.
        var report = new EventLogReport(reportModel, DateTime.Now, this);

        // Only event-log report types are handled; any other type throws KeyNotFoundException
        // after the report has been built.
        if (reportModel.TypeModel is EventLogReportModel)
        {
            foreach (var repositoryEventLogId in report.GetRepositoryLogIds())
            {
                // Each repository log id becomes a model made of its data provider id, the
                // EventLog type, its host and its log name.
                var model = new LogRepositoryLogModel(
                    repositoryEventLogId.DataProviderModel.Id,
                    LogTypes.EventLog,
                    repositoryEventLogId.Host,
                    repositoryEventLogId.Log);

                // Errors are caught per log so the remaining logs still download; the sender hears
                // of a failure only when verbose is set, but it is written to the log either way.
                try
                {
                    await DownloadLog(sender, model, verbose);
                }
                catch (Exception e)
                {
                    if (verbose)
                    {
                        FireCommandProgress(
                            sender as Sender,
                            Level.Error,
                            $"{Resources.EVENT_LOG_DOWNLOAD_ERROR}  {Resources.LOG}: '{repositoryEventLogId.DataProviderModel} | {model}'.  {e.Message}",
                            0);
                    }

                    // A null exception message is logged as an empty string.
                    Log(Level.Error, e.Message ?? "");
                }
            }
        }
        else
        {
            throw new KeyNotFoundException();
        }
    }

    //*** Reseed
    [ObjectInterface]
    public async Task Reseed(
        object sender,
        LogRepositoryLogModel model)
    {
        var s = sender as Sender;

        var dataProvider = DataProvidersObject.Instance.Get(model.DataProviderId, true);
        var host = HostsObject.Instance.Get(model.Host, true);

        // templateItemModel
        var templateItemModel = GetEventLogConsolidationTemplateItemModel(model);

        // Item1 holds the consolidation template; without one there is nothing to lock on, so the
        // call fails with the provider name, host and log in the message.
        if (templateItemModel.Item1 == null)
        {
            throw new Exception(Resources.LOG_CONSOLIDATION_TEMPLATE_NOT_FOUND.AppendKvps(new Dictionary<string, object>
            {
                {ServerManagerLibrary.Resources.DATA_PROVIDER, dataProvider.Name},
                {ServerManagerLibrary.Resources.HOST, host},
                {ServerManagerLibrary.Resources.LOG, model.Log}
            }));
        }

        // reseeding
        var reseedingStatus = Resources.RESEEDING.AppendKvps(new Dictionary<string, object>
        {
            {ServerManagerLibrary.Resources.DATA_PROVIDER, dataProvider.Name},
            {ServerManagerLibrary.Resources.HOST, host}, 
            {ServerManagerLibrary.Resources.TEMPLATE, templateItemModel.Item1}, 
            {ServerManagerLibrary.Resources.LOG, model.Log}
        });

        // The same status text goes both to the calling sender and to the service log.
        FireCommandProgress(s, Level.Info, reseedingStatus, 0);
        Log(sender, Level.Info, reseedingStatus);
        
        // stateDat
        var stateDat = MonitorsObject.Instance.GetState(host, templateItemModel.Item1);

        // The monitor state for this host and template is the lock; if it cannot be taken, the
        // call fails at once and no data is touched.
        if (!await stateDat.LockAsync())
        {
            throw new Exception(ServerManagerLibrary.Resources.ALREADY_RUNNING);
        }

        // The lock is held for the whole reseed and is released in the finally block, even when
        // copying throws.
        try
        {
            // The temporary log shares provider, type and host, and only its name changes: a log
            // "Application" is copied through "Application_reseed".
            var tempModel = new LogRepositoryLogModel(
                model.DataProviderId, model.LogType, model.Host, model.Log + "_reseed");

            // Only EventLog is handled; any other log type takes and releases the lock and does
            // nothing else.
            switch (model.LogType)
            {
                case LogTypes.EventLog:
                    await ReseedEventLog(sender, dataProvider, host, model, tempModel);
                    break;
            }
        }
        finally
        {
            stateDat.UnLock();
        }
    }
    private async Task ReseedEventLog(
        object sender,
        DataProviderModel dataProvider,
        HostModel host,
        LogRepositoryLogModel model,
        LogRepositoryLogModel tempModel)
    {
        var s = sender as Sender;

        // When the template tuple is present, its column models are applied to both repositories
        // so the source and the copy use the same columns.
        var templateItemModel = GetEventLogConsolidationTemplateItemModel(model);

        // Both repositories take the class cancellation token, so a cancel can stop the copy
        // partway through.
        var logR = EventLogRepositoryFactory.Create(model.Host, model.Log, dataProvider, this, cts.Token);

        if (templateItemModel != null)
        {
            logR.ColumnModels = templateItemModel.Item2.ColumnsModel.Columns;
        }

        logR.Open();

        var tempLogR = EventLogRepositoryFactory.Create(tempModel.Host, tempModel.Log, dataProvider, this, cts.Token);

        if (templateItemModel != null)
        {
            tempLogR.ColumnModels = templateItemModel.Item2.ColumnsModel.Columns;
        }

        // The temporary log gets an empty session committed before it is opened, the same sequence
        // used later to recreate the original log.
        tempLogR.StartSession();
        tempLogR.CommitSession();
        tempLogR.Open();

        // getting
        var logEntry = logR.GetNext();
        // count tracks the current batch, totalCount every entry read and maxId the largest entry
        // Id seen; all three feed the status messages.
        var count = 0;
        var totalCount = 0;
        var maxId = 0;
        
        // logEntries
        var logEntries = new List<CBEventLogEntry>();

        while (logEntry != null)
        {
            maxId = Math.Max(maxId, logEntry.Id);
            logEntries.Add(logEntry);

            count++;
            totalCount++;

            // Entries are appended in batches of 10000: with 25000 entries, two batches of 10000
            // are written inside the loop and the last 5000 after it.
            if (count == 10000)
            {
                count = 0;

                // committingStatus
                var committingStatus = ServerManagerLibrary.Resources.COMMITTING.AppendKvps(new Dictionary<string, object>
                {
                    {ServerManagerLibrary.Resources.DATA_PROVIDER, dataProvider.Name},
                    {ServerManagerLibrary.Resources.HOST, host},
                    {ServerManagerLibrary.Resources.LOG, tempModel.Log},
                    {ServerManagerLibrary.Resources.MAXIMUM_ID, maxId},
                    {ServerManagerLibrary.Resources.COUNT, totalCount}
                });

                FireCommandProgress(s, Level.Info, committingStatus, 0);
                Log(sender, Level.Info, committingStatus);

                await tempLogR.AppendAsync(logEntries);
                logEntries.Clear();
            }

            logEntry = logR.GetNext();
        }

        // committingStatus
        var committingStatus1 = ServerManagerLibrary.Resources.COMMITTING.AppendKvps(new Dictionary<string, object>
            {
                {ServerManagerLibrary.Resources.DATA_PROVIDER, dataProvider.Name},
                {ServerManagerLibrary.Resources.HOST, host},
                {ServerManagerLibrary.Resources.LOG, tempModel.Log},
                {ServerManagerLibrary.Resources.MAXIMUM_ID, maxId},
                {ServerManagerLibrary.Resources.COUNT, totalCount}
            });
        
        FireCommandProgress(s, Level.Info, committingStatus1, 0);
        Log(sender, Level.Info, committingStatus1);

        // Writes the remainder; this list is empty when the total is zero or a multiple of 10000.
        await tempLogR.AppendAsync(logEntries);
        logEntries.Clear();

        // replace
        tempLogR.Close();

        logR.Delete();
        
        // Fresh repository objects are created here: the temporary log is reopened for reading and
        // the original is recreated empty by the session start, commit and open sequence.
        tempLogR = EventLogRepositoryFactory.Create(tempModel.Host, tempModel.Log, dataProvider, this, cts.Token);
        tempLogR.Open();
        
        logR = EventLogRepositoryFactory.Create(model.Host, model.Log, dataProvider, this, cts.Token);
        logR.StartSession();
        logR.CommitSession();
        logR.Open();

        // The counters are reset so the copy back reports its own maximum Id and count.
        count = 0;
        totalCount = 0;
        maxId = 0;

        // The second pass reads the temporary log and refills the original, using the same
        // 10000-entry batching as the first pass.
        logEntry = tempLogR.GetNext();

        while (logEntry != null)
        {
            maxId = Math.Max(maxId, logEntry.Id);
            logEntries.Add(logEntry);

            count++;
            totalCount++;

            if (count == 10000)
            {
                count = 0;

                // committingStatus
                var committingStatus = ServerManagerLibrary.Resources.COMMITTING.AppendKvps(new Dictionary<string, object>
                {
                    {ServerManagerLibrary.Resources.DATA_PROVIDER, dataProvider.Name},
                    {ServerManagerLibrary.Resources.HOST, host},
                    {ServerManagerLibrary.Resources.LOG, model.Log},
                    {ServerManagerLibrary.Resources.MAXIMUM_ID, maxId},
                    {ServerManagerLibrary.Resources.COUNT, totalCount}
                });

                FireCommandProgress(s, Level.Info, committingStatus, 0);
                Log(sender, Level.Info, committingStatus);

                await logR.AppendAsync(logEntries);
                logEntries.Clear();
            }

            logEntry = tempLogR.GetNext();
        }

        // committingStatus
        var committingStatus2 = ServerManagerLibrary.Resources.COMMITTING.AppendKvps(new Dictionary<string, object>
        {
            {ServerManagerLibrary.Resources.DATA_PROVIDER, dataProvider.Name},
            {ServerManagerLibrary.Resources.HOST, host},
            {ServerManagerLibrary.Resources.LOG, tempModel.Log},
            {ServerManagerLibrary.Resources.MAXIMUM_ID, maxId},
            {ServerManagerLibrary.Resources.COUNT, totalCount}
        });

        FireCommandProgress(s, Level.Info, committingStatus2, 0);
        Log(sender, Level.Info, committingStatus2);

        // Appends the last partial batch to the original log before it is closed.
        await logR.AppendAsync(logEntries);
        logEntries.Clear();

        logR.Close();

        // The temporary log is deleted only after the original has been refilled and closed.
        tempLogR.Delete();

        // reseedEventLogStatus
        var reseedEventLogStatus = ServerManagerLibrary.Resources.EXECUTABLE_STATE_COMPLETED.AppendKvps(new Dictionary<string, object>
            {
                {ServerManagerLibrary.Resources.DATA_PROVIDER, dataProvider.Name},
                {ServerManagerLibrary.Resources.HOST, host},
                {ServerManagerLibrary.Resources.LOG, model.Log},
                {ServerManagerLibrary.Resources.MAXIMUM_ID, maxId},
                {ServerManagerLibrary.Resources.COUNT, totalCount}
            });

        FireCommandProgress(s, Level.Info, reseedEventLogStatus, 0);
        Log(sender, Level.Info, reseedEventLogStatus);
    }
}
