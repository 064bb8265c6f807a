using XPlatform.Client;
using XPlatformShared.Protocols;

namespace ServerManagerCLI
{
    /// <summary>
    /// Connection data object.
    /// </summary>
    public class ConnectionData
    {
        /// <summary>
        /// The XPlatform client.
        /// </summary>
        public BaseClient Client { get; set; }

        /// <summary>
        /// The remote object access protocol client.
        /// </summary>
        public RemoteObjectAccessProtocolClient Roap { get; set; }

        /// <summary>
        /// Templates oid for Enabled.
        /// </summary>
        public ObjectInterfaceDefinition TemplatesObjectOid { get; set; }
    }
}
