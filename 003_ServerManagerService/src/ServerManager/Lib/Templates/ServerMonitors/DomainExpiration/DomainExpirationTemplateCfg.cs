/*
 * Reads a domain expiration monitor template after base(br), version 1 only: a WHOIS server name
 * and a two-byte day count.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.DomainExpiration
{
    public class DomainExpirationTemplateCfg : BaseServerMonitorTemplateCfg
    {
        private const byte VERSION_1 = 1;

        public const ushort DEFAULT_DAYS = 30;
        public const string DEFAULT_WHOIS = "whois.crsnic.net";

        #region Properties

        /// <summary>
        /// A successful constructor always overwrites these initial values from the stream, while
        /// the public constants keep the defaults available by name.
        /// </summary>
        public string WhoIsServer = DEFAULT_WHOIS;
        public ushort Days = DEFAULT_DAYS;

        #endregion

        public DomainExpirationTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            WhoIsServer = br.ReadString();
            Days = br.ReadUInt16();
        }
    }
}
