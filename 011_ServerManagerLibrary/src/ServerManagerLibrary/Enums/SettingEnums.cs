namespace ServerManagerLibrary
{
    /// <summary>
    /// How a mail client secures its connection to the server.
    /// </summary>
    public enum EmailSecurityTypes : byte
    {
        None,
        Ssl,
        Tls,
    }

    /// <summary>
    /// The byte that ends a syslog message on a TCP stream that is not octet-counted.
    /// </summary>
    public enum TcpSyslogMessageDelimiters : byte
    {
        Nul = 0,
        LineFeed = (byte)'\n',
        CarriageReturn = (byte)'\r',

        /// <summary>The 2018 edition's default: the line feed.</summary>
        InverseChange = LineFeed,
    }

    /// <summary>
    /// The Windows logon types of the Security log's logon events (All: any of them).
    /// </summary>
    public enum LogonTypes : byte
    {
        All = 0,
        Interactive = 2,
        Network = 3,
        Batch = 4,
        Service = 5,
        Unlock = 7,
        NetworkClearText = 8,
        NewCredentials = 9,
        RemoteInteractive = 10,
        CachedInteractive = 11,
    }

    /// <summary>
    /// Whether a mail goes to the action's addresses or the host's, or to both.
    /// </summary>
    public enum AddressOptions : byte
    {
        Or,
        And,
    }

    /// <summary>
    /// The gateway an SMS action sends through.
    /// </summary>
    public enum SmsTypes : byte
    {
        Clickatell,
    }

    /// <summary>
    /// The type of a directory attribute a directory-service filter tests.
    /// </summary>
    public enum DataTypes : byte
    {
        String,
        Int,
        Bool,
        DateTime,
    }

    /// <summary>
    /// How a simple event-log filter treats an entry it matches.
    /// </summary>
    public enum CriteriaFlag : byte
    {
        Include,
        Exclude,
    }
}

namespace ServerManagerLibrary
{
    public static class DataTypeExtensions
    {
        /// <summary>The column type a directory attribute of this type is compared as.</summary>
        public static XPlatformShared.Data.DataTableDataTypes ToDataTableDataType(DataTypes dataType)
        {
            switch (dataType)
            {
                case DataTypes.Int: return XPlatformShared.Data.DataTableDataTypes.Int;
                case DataTypes.Bool: return XPlatformShared.Data.DataTableDataTypes.Bool;
                case DataTypes.DateTime: return XPlatformShared.Data.DataTableDataTypes.DateTime;
                default: return XPlatformShared.Data.DataTableDataTypes.String;
            }
        }
    }
}
