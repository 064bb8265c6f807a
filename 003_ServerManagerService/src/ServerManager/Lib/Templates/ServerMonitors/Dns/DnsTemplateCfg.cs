/*
 * Reads a DNS monitor template after base(br): version 1, then a test host name and a test IP,
 * each a length-prefixed string.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Dns
{
    public class DnsTemplateCfg : BaseServerMonitorTemplateCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public string TestHost;
        public string TestIP;

        #endregion

        public DnsTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            TestHost = br.ReadString();
            TestIP = br.ReadString();
        }
    }
}
