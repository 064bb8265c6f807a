/*
 * Reads a Dnsbl monitor template after base(br), version 1 only, as a list of zone names.
 */
using System.Collections.Generic;
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Dnsbl
{
    public class DnsblTemplateCfg : BaseServerMonitorTemplateCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public List<string> DnsZones = new List<string>();

        #endregion

        public DnsblTemplateCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            // The zone count is one byte, so at most 255 zones; a count of zero leaves DnsZones
            // empty but not null.
            byte dnsZonesCount = br.ReadByte();
            for (int i = 0; i < dnsZonesCount; i++)
            {
                DnsZones.Add(br.ReadString());
            }
        }
    }
}
