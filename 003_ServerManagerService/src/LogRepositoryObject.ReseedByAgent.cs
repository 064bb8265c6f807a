using ServerManagerLibrary;
using ServerManagerService;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;

    // The Reseed/ReseedEventLog pair that LogRepositoryObject.MonitorHashCheckPaging.cs carried.
    // LogRepositoryObject.Reseed.cs has the same two members with the same parameters; this pair calls
    // IRepositoryEventLog.RunAgent, IRepository.VacuumAsync, ResultModel/ResultLevels and Level.ROAP_*, which
    // no library here has, so the class is built with the pair of LogRepositoryObject.Reseed.cs and this
    // file is left out of the build.
    public partial class LogRepositoryObject : ObjectImplementationBase, ILogRepositoryObject
    {
        /// <summary>
        /// reseeds the specified log according to model (async)
        /// </summary>
        [ObjectInterface]
        public async Task Reseed(object sender, LogRepositoryLogModel model)
        {
            DataProviderModel dataProvider = DataProvidersObject.Instance.Get(model.DataProviderId);
            HostModel host = HostsObject.Instance.Get(model.Host, false);

            switch (model.LogType)
            {
                case LogTypes.EventLog:
                    await ReseedEventLog(sender, dataProvider, host, model, new LogRepositoryLogModel(0, LogTypes.GraphAuditLog, model.Host, "Audit"));
                    break;

                case LogTypes.GraphAuditLog:
                    await ReseedEventLog(sender, dataProvider, host, new LogRepositoryLogModel(0, LogTypes.EventLog, model.Host, "Application"), model);
                    break;
            }
        }

        private async Task ReseedEventLog(object sender, DataProviderModel dataProvider, HostModel host, LogRepositoryLogModel model, LogRepositoryLogModel tempModel)
        {
            Cache<MetaDataModel> hostMetaDataCache = new Cache<MetaDataModel>();

            try
            {
                IRepositoryEventLog repositoryEventLog = RepositoryFactory.Create(dataProvider, this, cts.Token) as IRepositoryEventLog;
                if (repositoryEventLog != null)
                {
                    // The message is the application one only when the log name equals application
                    // in any letter case; any other name gets the audit message, with progress 0.
                    FireCommandProgress(sender, Level.ROAP_INFO, string.Equals(model.Log, "application", StringComparison.OrdinalIgnoreCase) ? Resources.RESEEDING_APPLICATION_EVENT_LOG : Resources.RESEEDING_AUDIT_EVENT_LOG, ZERO);
                    // Each result is mapped by level to a response of the matching kind; levels
                    // other than these three send nothing, and the callback returns true every
                    // time.
                    await repositoryEventLog.RunAgent((ResultModel result) =>
                    {
                        switch (result.Level)
                        {
                            case ResultLevels.Critical:
                                FireCommandResponse(sender, Level.ROAP_ERROR, result.Message);
                                break;

                            case ResultLevels.Warning:
                                FireCommandResponse(sender, Level.ROAP_WARNING, result.Message);
                                break;

                            case ResultLevels.Information:
                                FireCommandResponse(sender, Level.ROAP_INFO, result.Message);
                                break;
                        }
                        return true;
                    });
                    // Returning here means only repositories that are not event-log repositories
                    // reach the vacuum below.
                    return;
                }

                // otherwise; cbsnmp
                await RepositoryFactory.Create(dataProvider, this, cts.Token).VacuumAsync();
            }
            catch (Exception e)
            {
                // The caller gets the failure only as an error response on the sender, not as an
                // exception.
                FireCommandResponse(sender, Level.ROAP_ERROR, e.Message);
            }
        }
    }
