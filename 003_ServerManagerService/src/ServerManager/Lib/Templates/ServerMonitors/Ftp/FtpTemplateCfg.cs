/*
 * Reads an FTP monitor template after base(br), accepting versions 1 and 2. The credentials are
 * always stored and pass through CryptographyHelper.LegacyDecrypt, even when Anonymous is set.
 */
using System.IO;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Ftp
{
    public class FtpTemplateCfg : BaseServerMonitorTemplateCfg
    {
        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;

        #region Properties

        public ushort Port;
        public bool Anonymous;
        public string UserName;
        public string Password;
        public string InitialDirectory;
        public bool EnableTLS;        

        #endregion

        public FtpTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_2 || version == 0)
            {
                throw new VersionException(this, version);
            }

            Port = br.ReadUInt16();
            Anonymous = br.ReadBoolean();
            UserName = CryptographyHelper.LegacyDecrypt(br.ReadString());
            Password = CryptographyHelper.LegacyDecrypt(br.ReadString());
            InitialDirectory = br.ReadString();
            // Only version 2 stores the TLS flag; version 1 records leave EnableTLS false.
            if (version > VERSION_1)
            {
                EnableTLS = br.ReadBoolean();
            }

        }
    }
}
