using System;
using System.Configuration;
using System.Xml;

namespace XPlatformShared.Configuration
{
    /// <summary>
    /// Where the object server listens, or where a client connects, and how: the "server" configuration
    /// section, which is also its own section handler:
    /// &lt;server host="" port="21843" idleTimeout="300" receiveTimeout="0" sendTimeout="30"&gt;
    ///   &lt;tls enabled="false" certificate="" requireRemoteCertificate="false" checkCertificateRevocation="false"/&gt;
    ///   &lt;azure enabled="false" keyName="" key="" relayNamespace="" connectionName=""/&gt;
    /// &lt;/server&gt;
    /// Timeouts are in seconds; a receive or send timeout of 0 means none.
    /// </summary>
    public class ServerConfiguration : IConfigurationSectionHandler
    {
        public string Host { get; set; }

        public uint Port { get; set; }

        /// <summary>Seconds without a packet after which the server closes a session.</summary>
        public uint IdleTimeout { get; set; } = 300;

        public uint ReceiveTimeout { get; set; }

        public uint SendTimeout { get; set; } = 30;

        public TlsConfiguration TlsConfiguration { get; set; } = new TlsConfiguration();

        public AzureConfiguration AzureConfiguration { get; set; } = new AzureConfiguration();

        public object Create(object parent, object configContext, XmlNode section)
        {
            ServerConfiguration result = new ServerConfiguration
            {
                Host = section.GetAttribute("host", string.Empty),
                Port = uint.Parse(section.GetAttribute("port", "0")),
                IdleTimeout = uint.Parse(section.GetAttribute("idleTimeout", "300")),
                ReceiveTimeout = uint.Parse(section.GetAttribute("receiveTimeout", "0")),
                SendTimeout = uint.Parse(section.GetAttribute("sendTimeout", "30")),
            };

            XmlNode tls = section.SelectSingleNode("tls");
            if (tls != null)
            {
                result.TlsConfiguration = new TlsConfiguration
                {
                    Enabled = bool.Parse(tls.GetAttribute("enabled", "false")),
                    Certificate = tls.GetAttribute("certificate", string.Empty),
                    RequireRemoteCertificate = bool.Parse(tls.GetAttribute("requireRemoteCertificate", "false")),
                    CheckCertificateRevocation = bool.Parse(tls.GetAttribute("checkCertificateRevocation", "false")),
                };
            }

            XmlNode azure = section.SelectSingleNode("azure");
            if (azure != null)
            {
                result.AzureConfiguration = new AzureConfiguration
                {
                    Enabled = bool.Parse(azure.GetAttribute("enabled", "false")),
                    KeyName = azure.GetAttribute("keyName", string.Empty),
                    Key = azure.GetAttribute("key", string.Empty),
                    RelayNamespace = azure.GetAttribute("relayNamespace", string.Empty),
                    ConnectionName = azure.GetAttribute("connectionName", string.Empty),
                };
            }

            return result;
        }
    }

    /// <summary>TLS 1.2 on the connection; the server presents the certificate of the machine store named here.</summary>
    public class TlsConfiguration
    {
        public bool Enabled { get; set; }

        /// <summary>Subject (CN) or thumbprint of the server's certificate in the machine's personal store.</summary>
        public string Certificate { get; set; }

        public bool RequireRemoteCertificate { get; set; }

        public bool CheckCertificateRevocation { get; set; }
    }

    /// <summary>Connection through an Azure Relay hybrid connection in place of TCP.</summary>
    public class AzureConfiguration
    {
        public bool Enabled { get; set; }

        public string KeyName { get; set; }

        public string Key { get; set; }

        public string RelayNamespace { get; set; }

        public string ConnectionName { get; set; }
    }

    internal static class XmlNodeExtensions
    {
        internal static string GetAttribute(this XmlNode node, string name, string defaultValue)
        {
            XmlAttribute attribute = node.Attributes?[name];
            return attribute == null || attribute.Value.Length == 0 ? defaultValue : attribute.Value;
        }
    }
}
