using System;
using System.Collections.Generic;
using System.Configuration;
using System.Xml;
using XPlatformShared.Protocols;

namespace XPlatformShared.Configuration
{
    /// <summary>
    /// Handler of the "protocols" configuration section; gives a Dictionary&lt;ushort, ProtocolConfiguration&gt;.
    /// Each child element is one protocol:
    /// &lt;protocol id="16" assembly="XPlatformServer.exe" classPath="..." configuration="type name, assembly"&gt;...&lt;/protocol&gt;
    /// The optional configuration attribute names a ProtocolConfigurationEx class that reads the element's own
    /// settings and children.
    /// </summary>
    public class ProtocolsConfiguration : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            Dictionary<ushort, ProtocolConfiguration> result = new Dictionary<ushort, ProtocolConfiguration>();
            foreach (XmlNode node in section.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                ushort id = ushort.Parse(node.GetAttribute("id", "0"));
                string configurationType = node.GetAttribute("configuration", null);
                ProtocolConfigurationEx configuration = configurationType == null
                    ? new ProtocolConfigurationEx()
                    : (ProtocolConfigurationEx)Activator.CreateInstance(Type.GetType(configurationType, true));
                configuration.Initialize(id, node.GetAttribute("assembly", null), node.GetAttribute("classPath", null), node);
                result.Add(id, configuration);
            }
            return result;
        }
    }
}
