/*
 * Presents one file-system log of any supported kind as a stream of SiemEntry records. The
 * constructors only record the host, log, kind and model. Open(oldestDT, latestDT) then builds the
 * typed file-system repository that matches the log kind, handing it the optional auxiliary value
 * when that value is non-empty, and opens it over the date range. GetNext pulls the next entry
 * from that inner repository and wraps it, with the host/log pair and the auxiliary value, into a
 * SiemEntry. Close and Dispose are forwarded to whichever inner repositories exist, so Open with a
 * date range must come before GetNext.
 */
namespace ServerManagerService;

using System;
using System.Collections.Generic;
using System.Threading;
using XPlatformShared;
using XPlatformShared.Data;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;

public class FileSystemGenericRepository : IRepositoryLog<SiemEntry>
{
    /// <summary>
    /// The token and logger are used here only by being forwarded to the inner repository that Open
    /// creates.
    /// </summary>
    readonly CancellationToken cancellationToken;
    readonly IBaseLogger logger;
    /// <summary>
    /// Kept as the concrete file-system model because the inner repository constructors need that
    /// type; BaseDataProviderModel holds the same object through the base type.
    /// </summary>
    FileSystemDataProviderModel model;

    /// <summary>
    /// Set at construction and not changed afterwards; it picks the branch in both Open and
    /// GetNext.
    /// </summary>
    LogTypes logType;
    /// <summary>
    /// Optional extra argument passed straight through. A null or empty value selects the inner
    /// constructors without it, and GetNext hands it, as it stands, to each SiemEntry it builds.
    /// </summary>
    readonly string? auxiliary;
    HostLog? hostLog;

    /// <summary>
    /// This is the repository which actually holds the data.
    /// It should be a log repository.
    /// </summary>

    IRepositoryLog<SnmpTrapEntry>? snmpTrapRepository;
    /// <summary>
    /// Open assigns at most one of these five fields, the one matching logType; the others stay
    /// null, which is why Close and Dispose use null-conditional calls.
    /// </summary>
    IRepositoryLog<SyslogEntry>? syslogRepository;
    IRepositoryLog<CBEventLogEntry>? eventLogRepository;
    IRepositoryLog<GraphAuditLogEntry>? graphAuditLogRepository;
    IRepositoryLog<TextLogEntry>? textLogRepository;

    public ListModel<ColumnModel>? ColumnModels { get; set; }

    public string? Host => hostLog?.Host;

    public string? LogName => hostLog?.Log;

    /// <summary>
    /// Joins host and log with a backslash, for example host SRV1 and log Application give
    /// SRV1\Application.
    /// </summary>
    public string FullName => Host + "\\" + LogName;

    public BaseDataProviderModel BaseDataProviderModel { get; private set; }

    /// <summary>
    /// A file-system source has no database name, so this is always null.
    /// </summary>
    public string? Database => null;

    /// <summary>
    /// Used when no auxiliary value is needed; auxiliary stays null, which Open treats the same as
    /// an empty string.
    /// </summary>
    public FileSystemGenericRepository(string host, string log, LogTypes logType, FileSystemDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken)
    {
        this.logger = logger;
        this.cancellationToken = cancellationToken;
        Initialize(host, log, logType, model);
    }

    public FileSystemGenericRepository(string host, string log, LogTypes logType, FileSystemDataProviderModel model, string? auxiliary, IBaseLogger logger, CancellationToken cancellationToken)
    {
        this.logger = logger;
        this.cancellationToken = cancellationToken;
        this.auxiliary = auxiliary;
        Initialize(host, log, logType, model);
    }

    public void Dispose()
    {
        eventLogRepository?.Dispose();
        graphAuditLogRepository?.Dispose();
        snmpTrapRepository?.Dispose();
        syslogRepository?.Dispose();
        textLogRepository?.Dispose();
    }

    /// <summary>
    /// Shared by both constructors; it stores the same model in both the typed field and
    /// BaseDataProviderModel.
    /// </summary>
    void Initialize(string host, string log, LogTypes logType, FileSystemDataProviderModel model)
    {
        hostLog = new HostLog(host, log);
        this.logType = logType;
        this.BaseDataProviderModel = model;
        this.model = model;
    }

    public void Open()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The date range is handed unchanged to the inner repository, which does the filtering. An
    /// unknown log kind throws before any repository is created.
    /// </summary>
    public void Open(DateTime oldestDT, DateTime latestDT)
    {
        switch (logType)
        {
            case LogTypes.EVENTLOG:
                if (string.IsNullOrEmpty(auxiliary))
                {
                    eventLogRepository = new FileSystemEventLogRepository(Host!, LogName!, model, logger, cancellationToken);
                }
                else
                {
                    eventLogRepository = new FileSystemEventLogRepository(Host!, LogName!, model, auxiliary, logger, cancellationToken);
                }

                eventLogRepository.Open(oldestDT, latestDT);
                break;
            case LogTypes.GRAPHAUDITLOG:
                if (string.IsNullOrEmpty(auxiliary))
                {
                    graphAuditLogRepository = new FileSystemGraphAuditLogRepository(Host!, LogName!, model, logger, cancellationToken);
                }
                else
                {
                    graphAuditLogRepository = new FileSystemGraphAuditLogRepository(Host!, LogName!, model, auxiliary, logger, cancellationToken);
                }
                graphAuditLogRepository.Open(oldestDT, latestDT);
                break;
            // The SNMP trap and syslog repositories take only the host, so LogName is not passed
            // on for these two kinds.
            case LogTypes.SNMPTRAPS:
                if (string.IsNullOrEmpty(auxiliary))
                {
                    snmpTrapRepository = new FileSystemSnmpTrapRepository(Host!, model, logger, cancellationToken);
                }
                else
                {
                    snmpTrapRepository = new FileSystemSnmpTrapRepository(Host!, model, auxiliary, logger, cancellationToken);
                }
                snmpTrapRepository.Open(oldestDT, latestDT);
                break;
            case LogTypes.SYSLOG:
                if (string.IsNullOrEmpty(auxiliary))
                {
                    syslogRepository = new FileSystemSyslogRepository(Host!, model, logger, cancellationToken);
                }
                else
                {
                    syslogRepository = new FileSystemSyslogRepository(Host!, model, auxiliary, logger, cancellationToken);
                }
                syslogRepository.Open(oldestDT, latestDT);
                break;
            case LogTypes.TEXTLOG:
                if (string.IsNullOrEmpty(auxiliary))
                {
                    textLogRepository = new FileSystemTextLogRepository(Host!, LogName!, model, logger, cancellationToken);
                }
                else
                {
                    textLogRepository = new FileSystemTextLogRepository(Host!, LogName!, model, auxiliary, logger, cancellationToken);
                }
                textLogRepository.Open(oldestDT, latestDT);
                break;
            default:
                throw new NotImplementedException();
        }
    }

    public void Close()
    {
        eventLogRepository?.Close();
        graphAuditLogRepository?.Close();
        snmpTrapRepository?.Close();
        syslogRepository?.Close();
        textLogRepository?.Close();
    }

    public void SetNotes(BaseEntry e)
    {
        throw new NotImplementedException();
    }

    public void SetFlag(int[] ids, FlagTypes flag)
    {
        throw new NotImplementedException();
    }

    public string GetConnectionInformation()
    {
        throw new NotImplementedException();
    }

    public void Delete()
    {
        throw new NotImplementedException();
    }

    public void StartSession()
    {
        throw new NotImplementedException();
    }

    public void CommitSession()
    {
        throw new NotImplementedException();
    }

    public void StartArchiveSession(DateTime oldestDT, DateTime latestDT)
    {
        throw new NotImplementedException();
    }

    public void CommitArchiveSession()
    {
        throw new NotImplementedException();
    }

    public void CloseSession()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Reads one entry from the inner repository chosen by logType and wraps it; a null result from
    /// that repository is passed on as null. The null-forgiving dereference means Open(oldestDT,
    /// latestDT) must already have run for this kind, or a NullReferenceException is thrown. A
    /// logType with no case here also yields null, rather than throwing as Open does.
    /// </summary>
    public SiemEntry? GetNext()
    {
        switch (logType)
        {
            case LogTypes.EVENTLOG:
                var cbelEntry = eventLogRepository!.GetNext();
                if (cbelEntry != null)
                    return new (hostLog!, cbelEntry, auxiliary!);
                break;
            case LogTypes.GRAPHAUDITLOG:
                var gaaEntry = graphAuditLogRepository!.GetNext();
                if (gaaEntry != null)
                    return new(hostLog!, gaaEntry, auxiliary!);
                break;
            case LogTypes.SNMPTRAPS:
                var snmpTrapEntry = snmpTrapRepository!.GetNext();
                if (snmpTrapEntry != null)
                    return new(hostLog!, snmpTrapEntry, auxiliary!);
                break;
            case LogTypes.SYSLOG:
                var syslogEntry = syslogRepository!.GetNext();
                if (syslogEntry != null)
                    return new(hostLog!, syslogEntry, auxiliary!);
                break;
            case LogTypes.TEXTLOG:
                var textLogEntry = textLogRepository!.GetNext();
                if (textLogEntry != null)
                    return new(hostLog!, textLogEntry, auxiliary!);
                break;
        }
        return null;
    }

    public SiemEntry? GetLastEntry()
    {
        throw new NotImplementedException();
    }

    public int GetEntryCount()
    {
        throw new NotImplementedException();
    }

    public int GetCountYesterday()
    {
        throw new NotImplementedException();
    }

    public void WriteToSession(SiemEntry e)
    {
        throw new NotImplementedException();
    }

    public FilterExecuter<SiemEntry> CreateFilterExecutor(FilterModel filterModel)
    {
        throw new NotImplementedException();
    }

    public DateTime GetOldestDateTime()
    {
        throw new NotImplementedException();
    }

    public int Truncate(FilterModel filterCfg, DateTime minD)
    {
        throw new NotImplementedException();
    }

    public void CommitAndContinue()
    {
        
    }

    public List<SiemEntry> GetRange(DateTime latestDT, int maxCount, out int startPosition, out int totalCount)
    {
        throw new NotImplementedException();
    }

    public List<SiemEntry> GetRange(int startPosition, int maxCount, out int totalCount)
    {
        throw new NotImplementedException();
    }

    public TableMetaDataModel? GetSummary()
    {
        throw new NotImplementedException();
    }
}
