using System.IO;
using ServerManager.Lib.Cfgs;
using ServerManagerLibrary;

namespace ServerManager.Lib.Email
{
    /// <summary>
    /// One SMTP server of email.dat. It has no version byte of its own: EmailDat passes the file
    /// version, and the security type exists only from file version 2 on (older files keep the
    /// default).
    /// </summary>
    public class EmailClientCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;

        public string Host;
        public ushort Port = 25;
        public string FromName;
        public string User;
        public string Pswd;
        public EmailSecurityTypes SecurityType;
        public bool Throttle;
        public uint ThrottleCount;
        public uint ThrottlePeriod;
        public ThrottlePeriodTypes ThrottlePeriodUnits;

        /// <summary>
        /// Defaults, used when email.dat is missing.
        /// </summary>
        public EmailClientCfg()
        {
        }

        public EmailClientCfg(byte version, BinaryReader br)
        {
            Host = br.ReadString();
            Port = br.ReadUInt16();
            FromName = br.ReadString();
            // The user and password are stored encoded.
            User = CryptographyHelper.LegacyDecrypt(br.ReadString());
            Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());

            if (version > VERSION_1)
                SecurityType = (EmailSecurityTypes)br.ReadByte();

            Throttle = br.ReadBoolean();
            ThrottleCount = br.ReadUInt32();
            ThrottlePeriod = br.ReadUInt32();
            ThrottlePeriodUnits = (ThrottlePeriodTypes)br.ReadByte();
        }
    }
}
