/*
 * Builds one object per entry configured under the remote object access protocol and initializes
 * each in configuration order, then calls PostInitialize on all of them, and only then creates the
 * listener, which is handed this instance. A failure anywhere in that sequence closes every object
 * already created and rethrows. Close shuts the listener before the objects, and GetObject finds
 * objects by their configured id.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using XPlatformServer.Protocols;
using XPlatformShared;
using XPlatformShared.Configuration;
using XPlatformShared.Protocols;

namespace XPlatformServer
{
    /// <summary>
    /// The object server: creates and initializes the objects configured for the remote object access
    /// protocol, then listens (TCP, or Azure Relay when it is enabled). Settings not given come from the
    /// "server" and "protocols" configuration sections. An object that fails to initialize (e.g. an
    /// expired evaluation licence) stops the start.
    /// </summary>
    public class ObjectsServer : IServer
    {
        /// <summary>
        /// Keyed by the configured object id; a duplicate id makes Add throw, which reaches the
        /// catch below so that earlier objects are still closed.
        /// </summary>
        private readonly Dictionary<string, ObjectImplementationBase> objects = new Dictionary<string, ObjectImplementationBase>();

        private readonly BaseServer server;

        public Logger Logger { get; private set; }

        public ObjectsServer(ServerConfiguration serverConfiguration, Dictionary<ushort, ProtocolConfiguration> protocolConfigurations, Logger logger)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Arguments win over configuration; a missing "server" section is fatal, while a
            // missing "protocols" section just gives an empty set, so no objects are created.
            serverConfiguration = serverConfiguration
                ?? (ServerConfiguration)ConfigurationManager.GetSection("server")
                ?? throw new ConfigurationErrorsException("The 'server' configuration section is missing.");
            protocolConfigurations = protocolConfigurations
                ?? (Dictionary<ushort, ProtocolConfiguration>)ConfigurationManager.GetSection("protocols")
                ?? new Dictionary<ushort, ProtocolConfiguration>();

            try
            {
                // Without an entry for this protocol, or with one of another configuration type,
                // no objects are built but the listener is still created.
                if (protocolConfigurations.TryGetValue(ObjectAccessProtocol.PROTOCOL_ID, out ProtocolConfiguration configuration) && configuration is RemoteObjectAccessProtocolConfiguration roapConfiguration)
                {
                    foreach (ObjectConfiguration objectConfiguration in roapConfiguration.Items.Values)
                    {
                        ObjectImplementationBase obj = objectConfiguration.CreateInstance();
                        obj.Configuration = objectConfiguration;
                        // Added before Initialize runs, so an object whose Initialize throws is
                        // still closed by CloseObjects.
                        objects.Add(objectConfiguration.Id, obj);
                        Logger.Log(Level.Debug, $"Initializing {obj.Name}...  ID: {objectConfiguration.Id}");
                        obj.Initialize(Logger);
                    }
                    // A second pass: by the time any PostInitialize runs, every object has
                    // finished Initialize.
                    foreach (ObjectImplementationBase obj in objects.Values)
                    {
                        obj.PostInitialize();
                    }
                }

                if (serverConfiguration.AzureConfiguration != null && serverConfiguration.AzureConfiguration.Enabled)
                {
                    server = new AzureServer(serverConfiguration, protocolConfigurations, Logger, this);
                }
                else
                {
                    server = new Server(serverConfiguration, protocolConfigurations, Logger, this);
                }
            }
            catch (Exception)
            {
                CloseObjects();
                throw;
            }
        }

        public ObjectImplementationBase[] Objects
        {
            // A copy, so callers can iterate it while the dictionary changes.
            get { return objects.Values.ToArray(); }
        }

        public ObjectImplementationBase GetObject(string id)
        {
            // A null id returns null instead of reaching TryGetValue, which throws on a null key.
            return id != null && objects.TryGetValue(id, out ObjectImplementationBase obj) ? obj : null;
        }

        public void Close()
        {
            server?.Close();
            CloseObjects();
        }

        private void CloseObjects()
        {
            foreach (ObjectImplementationBase obj in objects.Values)
            {
                // Each object is closed on its own; one failure is logged and the rest are still
                // closed.
                try
                {
                    obj.Close();
                }
                catch (Exception ex)
                {
                    Logger.Log(Level.Error, $"{obj.Name} - {ex.Message}");
                }
            }
        }
    }
}
