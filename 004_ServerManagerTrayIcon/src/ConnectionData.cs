/*
 * Groups the parts of one server connection as public fields: the IPC server model, the client,
 * its remote-object protocol client and the object interface definition.
 */
using XPlatform.Client;
using XPlatformShared.Protocols;
using ServerManagerLibrary;

namespace ServerManagerTrayIcon
{
    public class ConnectionData
    {
        public IpcServerModel IpcServerModel;
        public Client Client;
        public RemoteObjectAccessProtocolClient Roap;
        public ObjectInterfaceDefinition Oid;
    }
}
