using System;
using System.Collections.Generic;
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
    /// Links a subscription id to its event and to the protocol server instance that created it.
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

    /// <summary>
    /// Object configurations keyed by id, filled from code or from the protocol's XML node.
    /// </summary>
    public class RemoteObjectAccessProtocolConfiguration : ProtocolConfigurationEx
    {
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
            // A duplicate id throws ArgumentException.
            Items.Add(id, cfg);
        }

        public override void Initialize(UInt16 id, string assembly, string classPath, System.Xml.XmlNode xmlNode)
        {
            // Base initialization runs first so id and class data are set before the child objects
            // are parsed.
            base.Initialize(id, assembly, classPath, xmlNode);

            // Every child node becomes one ObjectConfiguration. A repeated Id throws
            // ArgumentException and aborts initialization, leaving the entries added before it in
            // place.
            foreach(System.Xml.XmlNode node in xmlNode.ChildNodes)
            {
                ObjectConfiguration cfg = new ObjectConfiguration(node);
                this.Items.Add(cfg.Id, cfg);
            }
        }
    }
}
