/*
 * Reads an email monitor template after base(br), version 1 only: sending settings, then receiving
 * settings, then a test address and a timeout. Every credential string, for sending and for
 * receiving, passes through CryptographyHelper.LegacyDecrypt as it is read.
 */
using System.IO;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Email
{
    public class EmailTemplateCfg : BaseServerMonitorTemplateCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public ushort Port;
        public EmailSecurityTypes SecurityType;
        public string UserName;
        public string Pswd;
        public string FromName;
        public string FromEmail;

        public EmailRecvTypes RecvType;
        public string RecvServer;
        public ushort RecvPort;
        public bool RecvUseSsl;
        public string RecvUserName;
        public string RecvPswd;

        public string TestEmail;
        public ushort Timeout;

        #endregion

        public EmailTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            // SecurityType is read before Port although the fields are declared the other way
            // round; the stream order, not the declaration order, must be kept.
            SecurityType = (EmailSecurityTypes)br.ReadByte();
            Port = br.ReadUInt16();
            UserName = CryptographyHelper.LegacyDecrypt(br.ReadString());
            Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
            FromName = br.ReadString();
            FromEmail = br.ReadString();

            // The receive settings follow, and the receive credentials are always present whatever
            // RecvType or RecvUseSsl hold.
            RecvType = (EmailRecvTypes)br.ReadByte();
            RecvServer = br.ReadString();
            RecvPort = br.ReadUInt16();
            RecvUseSsl = br.ReadBoolean();
            RecvUserName = CryptographyHelper.LegacyDecrypt(br.ReadString());
            RecvPswd = CryptographyHelper.LegacyDecrypt(br.ReadString());

            TestEmail = br.ReadString();
            // Timeout is a two-byte unsigned value, so it ranges from 0 to 65535.
            Timeout = br.ReadUInt16();
        }
    }
}
