using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.KeepAlive;
using XPlatformShared.Protocols.WinAuth;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerTrayIcon
{
    /// <summary>
    /// Connects the tray icon to the tray-icon object of each server and hands the object's events
    /// on: a desktop action as a MessageViewModel, a plain status, a sound. It holds no WPF type,
    /// so it runs (and is tested) without WPF.
    /// </summary>
    public class TrayIconClient
    {
        /// <summary>
        /// The service's TrayIconObject.
        /// </summary>
        public const string OBJECT_ID = "44EE155966284D9B98B549122EF4A66C";

        private readonly Logger logger;

        public TrayIconClient(Logger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The servers of the user's list (the console's IpcServers.dat); with none saved, the local
        /// host signed in as the logged-on user.
        /// </summary>
        public static IpcServerModel[] GetServers()
        {
            var items = new IpcServersDat().Items;
            if (items.Length > 0)
            {
                return items;
            }

            return new[]
            {
                new IpcServerModel
                {
                    Name   = NetworkUtil.LocalHostName,
                    Host   = NetworkUtil.LocalHostName,
                    User   = Environment.UserName,
                    Domain = Environment.UserDomainName
                }
            };
        }

        /// <summary>
        /// Connects and signs in (by name only when the server has no password saved), then finds
        /// the tray-icon object. A half-opened client is closed before the error is rethrown.
        /// </summary>
        public ConnectionData Connect(IpcServerModel model)
        {
            XPlatform.Client.Client client = null;
            try
            {
                var protocols = new Dictionary<ushort, ProtocolConfiguration>
                {
                    { 1, new ProtocolConfiguration(1, typeof(KeepAliveProtocol)) },
                    { 2, new ProtocolConfiguration(2, typeof(WinAuthProtocolClient)) },
                    { 16, new ProtocolConfiguration(16, typeof(RemoteObjectAccessProtocolClient)) }
                };
                client = new XPlatform.Client.Client(model.InternalModel, protocols, logger, true);
                client.Connect();

                var auth = (WinAuthProtocolClient)client.Initialize(2);
                if (string.IsNullOrEmpty(model.Pswd))
                {
                    auth.Authenticate(model.User);
                }
                else
                {
                    auth.Authenticate(model.User, model.Pswd, model.Domain);
                }
                if (auth.IsAuthenticated == false)
                {
                    throw new Exception(Resources.ERROR_ACCESS_DENIED);
                }

                client.Initialize(1);
                logger.Log(Level.Info, Resources.AUTHENTICATED + "  " + Resources.USER + ": " + model.User + "  " + Resources.HOST + ": " + client);

                var roap = (RemoteObjectAccessProtocolClient)client.Initialize(16);
                var oid = roap.GetInterfaceDefinitions().Where(i => i.ObjectInterface.Id == OBJECT_ID).FirstOrDefault();
                if (oid == null)
                {
                    throw new Exception($"{Resources.ERROR_OBJECT_NOT_FOUND}  {GetType()}");
                }

                return new ConnectionData { IpcServerModel = model, Client = client, Roap = roap, Oid = oid };
            }
            catch (Exception)
            {
                if (client != null && client.IsConnected)
                {
                    client.Close();
                }
                throw;
            }
        }

        /// <summary>
        /// Subscribes to the tray-icon object's events. The handlers run on the connection's
        /// reading thread, one event after the other.
        /// </summary>
        public async Task SubscribeAsync(ConnectionData cd, Action<MessageViewModel> onMessage, Action<GlobalStatus> onStatus, Action<byte[]> onSound)
        {
            await cd.Roap.SubscribeAsync(cd.Oid, "DesktopActionExEvent", (oid, e, args) =>
            {
                onMessage(new MessageViewModel((DesktopActionModel)args[0], (GlobalStatus)args[1]) { IpcServerModelId = cd.IpcServerModel.Id });
            });
            await cd.Roap.SubscribeAsync(cd.Oid, "DesktopActionEvent", (oid, e, args) => onStatus((GlobalStatus)args[0]));
            await cd.Roap.SubscribeAsync(cd.Oid, "SoundActionEvent", (oid, e, args) => onSound((byte[])args[0]));
        }

        public async Task<GlobalStatus> GetGlobalStatusAsync(ConnectionData cd)
        {
            return (GlobalStatus)await cd.Roap.InvokeMethodAsync(cd.Oid, "GetGlobalStatus", new object[] { this });
        }
    }
}
