/*
 * Reads the NTP monitor template after base(br): a version byte that must be 1, then the server
 * name as a length-prefixed string.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.Ntp
{
    /// <summary>
    /// Template Confguration for NTP Monitor
    /// </summary>
    public class NtpTemplateCfg : BaseTemplateTypeCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public string NtpServer;

        #endregion
        
        public NtpTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            NtpServer = br.ReadString();
        }
    }
}
