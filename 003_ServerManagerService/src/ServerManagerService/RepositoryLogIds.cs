using ServerManagerLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// Identifies the syslog of a host in a data provider. Like RepositoryEventLogId, the primary
    /// provider (or no provider) is left out of the display forms.
    /// </summary>
    public class SyslogRepositoryId
    {
        public DataProviderModel DataProviderModel;
        public string Host;
        public string Log = "Syslog";

        public SyslogRepositoryId(DataProviderModel dataProviderModel, string host)
        {
            this.DataProviderModel = dataProviderModel;
            this.Host = host;
        }

        public string FullHost => RepositoryLogIdNames.FullHost(DataProviderModel, Host);

        public string FullName => FullHost + "\\" + Log;

        public override string ToString() => FullName;
    }

    /// <summary>
    /// Identifies the SNMP traps of a host in a data provider.
    /// </summary>
    public class SnmpTrapRepositoryId
    {
        public DataProviderModel DataProviderModel;
        public string Host;
        public string Log = "SNMP Traps";

        public SnmpTrapRepositoryId(DataProviderModel dataProviderModel, string host)
        {
            this.DataProviderModel = dataProviderModel;
            this.Host = host;
        }

        public string FullHost => RepositoryLogIdNames.FullHost(DataProviderModel, Host);

        public string FullName => FullHost + "\\" + Log;

        public override string ToString() => FullName;
    }

    /// <summary>
    /// Identifies a text log (by its path) of a host in a data provider.
    /// </summary>
    public class RepositoryTextLogId
    {
        public DataProviderModel DataProviderModel;
        public string Host;
        public string Log;

        public RepositoryTextLogId(DataProviderModel dataProviderModel, string host, string log)
        {
            this.DataProviderModel = dataProviderModel;
            this.Host = host;
            this.Log = log;
        }

        public string FullHost => RepositoryLogIdNames.FullHost(DataProviderModel, Host);

        public string FullName => FullHost + "\\" + Log;

        public override string ToString() => FullName;
    }

    internal static class RepositoryLogIdNames
    {
        /// <summary>
        /// "Archive\SRV1" for another provider, "SRV1" for the primary one or none.
        /// </summary>
        public static string FullHost(DataProviderModel dataProviderModel, string host)
        {
            if (dataProviderModel == null || dataProviderModel.Id == DataProvidersObject.Instance.dat.PrimaryModel.Id)
            {
                return host;
            }
            return dataProviderModel.Name + "\\" + host;
        }
    }
}
