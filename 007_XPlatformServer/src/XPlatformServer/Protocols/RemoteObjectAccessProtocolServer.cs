/*
 * Serves remote object access for one connection, using the ObjectsServer found in the session's
 * user data. After checking that the session is signed in, it lists the visible objects, invokes
 * methods, manages event subscriptions and receives file uploads in chunks. Each upload is kept
 * under a process-wide stream id, backed by a FileStreamSession temporary file, and handed to the
 * target object on UPLOAD_END. Events return to the client through SendEvent. OnClosed cancels
 * open uploads and drops this connection's subscriptions. The configuration class builds
 * per-object settings from XML child elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using XPlatformShared;
using XPlatformShared.Protocols;
using ObjectAccessProtocol = XPlatformShared.Protocols.ObjectAccessProtocol;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using XPlatformWindowsShared.Protocols;
using System.Xml;
using System.Net.Sockets;
using System.Diagnostics.Contracts;

namespace XPlatformServer.Protocols
{
    /// <summary>
    /// Links a subscription id to the event it covers and to the protocol instance whose connection
    /// receives that event; the values are fixed at construction.
    /// </summary>
    class EventSubscription
    {
        internal UInt32 SubscriptionId {get; private set;}
        internal Event Event {get; private set;}
        internal RemoteObjectAccessProtocolServer OAP {get; private set;}
        internal EventSubscription(UInt32 subscriptionId, Event e, RemoteObjectAccessProtocolServer oap)
        {
            this.SubscriptionId = subscriptionId;
            this.Event = e;
            this.OAP = oap;
        }
    }

    public class RemoteObjectAccessProtocolConfiguration : ProtocolConfigurationEx
    {
        /// <summary>
        /// Keyed by object Id. Both constructors assign a new dictionary, so every configuration
        /// starts empty.
        /// </summary>
        public Dictionary<string, ObjectConfiguration> Items = new Dictionary<string, ObjectConfiguration>();

        public RemoteObjectAccessProtocolConfiguration():base()
        {
            this.Items = new Dictionary<string, ObjectConfiguration>();
        }

        public RemoteObjectAccessProtocolConfiguration(UInt16 id, Type protocolType):base(id, protocolType)
        {
            this.Items = new Dictionary<string, ObjectConfiguration>();
        }

        public void AddObject(string id, ObjectConfiguration cfg)
        {
            // Dictionary.Add throws ArgumentException when the id is already present.
            Items.Add(id, cfg);
        }

        public override void Initialize(UInt16 id, string assembly, string classPath, System.Xml.XmlNode xmlNode)
        {
            base.Initialize(id, assembly, classPath, xmlNode);

            // Every child element becomes one ObjectConfiguration (comments are skipped). A
            // repeated Id throws ArgumentException and aborts initialization, leaving the entries
            // added before it in place.
            foreach(System.Xml.XmlNode node in xmlNode.ChildNodes)
            {
                if (node.NodeType != System.Xml.XmlNodeType.Element)
                    continue;
                ObjectConfiguration cfg = new ObjectConfiguration(node);
                this.Items.Add(cfg.Id, cfg);
            }
        }
    }
}

namespace XPlatformServer.Protocols
{
    /// <summary>
    /// Server end of the remote object access protocol (protocol 16). Every command needs a signed-in
    /// session; the object's configuration decides what the user may see, call and subscribe to.
    /// </summary>
    public class RemoteObjectAccessProtocolServer : ProtocolBase
    {
        private const string ACCESS_DENIED = "Access denied.";

        /// <summary>
        /// Open uploads keyed by stream id. Each holds the target object, its temporary file and
        /// the client's file name with any directory part removed. Every access takes a lock on the
        /// dictionary itself.
        /// </summary>
        private readonly Dictionary<uint, Tuple<ObjectImplementationBase, FileStreamSession, string>> uploads = new Dictionary<uint, Tuple<ObjectImplementationBase, FileStreamSession, string>>();

        /// <summary>
        /// Static, so every connection in the process draws ids from one counter; the first id
        /// handed out is 1.
        /// </summary>
        private static int lastStreamId;

        /// <summary>
        /// Null until the first DNS lookup and empty after a failed one, so a completed lookup is
        /// not repeated.
        /// </summary>
        private string hostName;

        private ObjectsServer ObjectsServer
        {
            // Null when the session is not a Session or its user data is not an ObjectsServer.
            get { return (Session as Session)?.UserData as ObjectsServer; }
        }

        protected override void OnRequest(ushort commandId, System.IO.BinaryReader br, System.IO.BinaryWriter bw)
        {
            // Checked before anything is read from the request, so an unauthenticated client gets
            // ACCESS_DENIED for every command, including those passed on to the base class.
            AuthenticationProtocolBase apb = Session.AuthenticationProtocol;
            if (apb == null || !apb.IsAuthenticated)
            {
                throw new Exception(ACCESS_DENIED);
            }

            switch (commandId)
            {
                case RemoteObjectAccessProtocolCommands.GET_INTERFACES:
                    {
                        // Objects without a configuration are visible to every signed-in user. The
                        // count is written as UInt16 ahead of the interface descriptions.
                        ObjectImplementationBase[] visible = ObjectsServer.Objects.Where(o => o.Configuration == null || o.Configuration.Authenticate(o.Id, apb)).ToArray();
                        bw.Write((UInt16)visible.Length);
                        foreach (ObjectImplementationBase obj in visible)
                        {
                            obj.ObjectInterface.Serialize(bw);
                        }
                        break;
                    }
                case RemoteObjectAccessProtocolCommands.INVOKE_METHOD:
                    {
                        ObjectImplementationBase obj = GetObject(br.ReadString());
                        string name = br.ReadString();
                        Method method = obj.GetMethod(name) ?? throw new Exception($"Method not found.  Object: {obj.Name}  Method: {name}");
                        // The configuration check runs before the call; an object without a
                        // configuration allows it.
                        obj.Configuration?.Authenticate(method, apb);
                        // Parameters are read using the method's own parameter list, so the client
                        // must send them in that order and with those types. The result is written
                        // using the declared return type.
                        object result = obj.Invoke(name, br.Read(method.Parameters), new XPlatformShared.Protocols.Roap.Sender(Session));
                        bw.Write(method.ReturnValue.DataType, result);
                        break;
                    }
                case RemoteObjectAccessProtocolCommands.SUBSCRIBE:
                    {
                        ObjectImplementationBase obj = GetObject(br.ReadString());
                        string name = br.ReadString();
                        // A name that is not an event is tried as a variable. Read permission on
                        // the variable is checked, and it is wrapped in a new event of the same
                        // name whose only parameter is that variable.
                        Event e = obj.GetEvent(name);
                        if (e != null)
                        {
                            obj.Configuration?.Authenticate(e, apb);
                        }
                        else
                        {
                            Variable v = obj.GetVariable(name) ?? throw new Exception($"Event not found.  Object: {obj.Name}  Event: {name}");
                            obj.Configuration?.AuthenticateRead(v, apb);
                            e = new Event(name, new Variable[] { v });
                        }
                        // Whatever Subscribe returns is written back as the reply.
                        bw.Write(obj.Subscribe(e, this));
                        break;
                    }
                case RemoteObjectAccessProtocolCommands.UNSUBSCRIBE:
                    {
                        ObjectImplementationBase obj = GetObject(br.ReadString());
                        UInt32 subscriptionId = br.ReadUInt32();
                        // An id that is unknown or belongs to another connection is ignored, and
                        // no reply data is written.
                        if (obj.IsSubscribed(subscriptionId, this))
                        {
                            obj.UnSubscribeFromEvent(subscriptionId);
                        }
                        break;
                    }
                case RemoteObjectAccessProtocolCommands.UPLOAD_BEGIN:
                    {
                        ObjectImplementationBase obj = GetObject(br.ReadString());
                        // Path.GetFileName keeps only the last part of the name, so
                        // "dir\sub\report.csv" becomes "report.csv" and the stored name carries no
                        // directory.
                        string fileName = System.IO.Path.GetFileName(br.ReadString());
                        UInt32 userCommand = br.ReadUInt32();
                        // This is the same object-level check as in GET_INTERFACES, and it runs
                        // before the temporary file is created.
                        if (obj.Configuration != null && !obj.Configuration.Authenticate(obj.Id, apb))
                        {
                            throw new Exception(ACCESS_DENIED);
                        }
                        FileStreamSession fss = new FileStreamSession(Session);
                        fss.Begin(userCommand);
                        UInt32 streamId = (UInt32)System.Threading.Interlocked.Increment(ref lastStreamId);
                        lock (uploads)
                        {
                            uploads.Add(streamId, Tuple.Create(obj, fss, fileName));
                        }
                        bw.Write(streamId);
                        break;
                    }
                case RemoteObjectAccessProtocolCommands.UPLOAD_DATA:
                    {
                        // The entry stays registered so that more chunks can follow. The byte
                        // count is read before the bytes themselves.
                        var upload = GetUpload(br.ReadUInt32(), false);
                        int count = br.ReadInt32();
                        upload.Item2.Write(br.ReadBytes(count), 0, count);
                        break;
                    }
                case RemoteObjectAccessProtocolCommands.UPLOAD_END:
                    {
                        // The entry is removed first, so a second UPLOAD_END or UPLOAD_CANCEL for
                        // this id fails with "Upload not found".
                        var upload = GetUpload(br.ReadUInt32(), true);
                        System.IO.FileInfo fi = upload.Item2.Complete();
                        // The finished temporary file goes to the object together with this
                        // request's command id, the user command from UPLOAD_BEGIN and the
                        // client's file name; it is not deleted here.
                        upload.Item1.OnStreamUploaded(Session, commandId, fi, upload.Item2.UserCommand, upload.Item3);
                        break;
                    }
                case RemoteObjectAccessProtocolCommands.UPLOAD_CANCEL:
                    {
                        GetUpload(br.ReadUInt32(), true).Item2.Cancel();
                        break;
                    }
                default:
                    // Commands not handled above go to the base protocol, but only after the
                    // sign-in check.
                    base.OnRequest(commandId, br, bw);
                    break;
            }
        }

        private ObjectImplementationBase GetObject(string id)
        {
            return ObjectsServer.GetObject(id) ?? throw new Exception($"Object not found.  ID: {id}");
        }

        /// <summary>
        /// Throws for an unknown id. The commands that end an upload pass remove as true.
        /// </summary>
        private Tuple<ObjectImplementationBase, FileStreamSession, string> GetUpload(UInt32 streamId, bool remove)
        {
            lock (uploads)
            {
                if (!uploads.TryGetValue(streamId, out var upload))
                {
                    throw new Exception($"Upload not found.  Stream: {streamId}");
                }
                if (remove)
                {
                    uploads.Remove(streamId);
                }
                return upload;
            }
        }

        /// <summary>Sends an event of an object to one of this session's subscriptions.</summary>
        internal void SendEvent(string objectId, EventSubscription subscription, object[] parameters)
        {
            // The message carries the object id, event name and subscription id, followed by the
            // values written according to the event's parameter list, so the values must match
            // that list in order.
            SendMessage(RemoteObjectAccessProtocolCommands.EVENT, bw =>
            {
                bw.WriteString(objectId);
                bw.WriteString(subscription.Event.Name);
                bw.Write(subscription.SubscriptionId);
                bw.Write(subscription.Event.Parameters, parameters);
            });
        }

        /// <summary>True when the session comes from the given host: its address, or its DNS name (full or first label).</summary>
        internal bool IsFromHost(string host)
        {
            // Comparisons ignore case. If the address resolves to host1.example.com, both
            // "host1.example.com" and "HOST1" match.
            if (string.Equals(host, Session.Address, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (hostName == null)
            {
                try
                {
                    hostName = System.Net.Dns.GetHostEntry(Session.Address).HostName;
                }
                catch (Exception)
                {
                    // After a failed lookup, only an empty host string matches the name checks
                    // below.
                    hostName = string.Empty;
                }
            }
            return string.Equals(host, hostName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, hostName.Split('.')[0], StringComparison.OrdinalIgnoreCase);
        }

        protected override void OnClosed()
        {
            lock (uploads)
            {
                // Cancel closes and deletes each pending temporary file before the dictionary is
                // cleared.
                foreach (var upload in uploads.Values)
                {
                    upload.Item2.Cancel();
                }
                uploads.Clear();
            }

            ObjectsServer server = ObjectsServer;
            if (server != null)
            {
                // Drops this connection's subscriptions on every object the server holds.
                foreach (ObjectImplementationBase obj in server.Objects)
                {
                    obj.UnSubscribe(this);
                }
            }
        }
    }
}
