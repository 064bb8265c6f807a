using System;
using System.IO;
using ServerManager.Lib.Cfgs;
using ServerManagerLibrary;

namespace ServerManager.Lib.Hosts
{
    /// <summary>
    /// How the host is reached over SNMP: version byte, the enabled flag, port, timeout, SNMP
    /// version, the v1/v2 communities and the v3 user with its authentication and privacy
    /// settings. The passphrases are stored encoded.
    /// </summary>
    public class SnmpClientCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;

        public bool Enabled;
        public ushort Port;
        public ushort Timeout;
        public SnmpVersions Version;
        public string CommunityGet;
        public string CommunitySet;
        public string UserName;
        public AuthenticationMethodTypes AuthenticationMethod;
        public string AuthenticationPassphrase;
        public PrivacyMethodTypes PrivacyMethod;
        public string PrivacyPassphrase;

        public SnmpClientCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("SnmpClientCfg: Invalid version");

            Enabled = br.ReadBoolean();
            Port = br.ReadUInt16();
            Timeout = br.ReadUInt16();
            Version = (SnmpVersions)br.ReadByte();
            CommunityGet = br.ReadString();
            CommunitySet = br.ReadString();
            UserName = br.ReadString();
            AuthenticationMethod = (AuthenticationMethodTypes)br.ReadByte();
            AuthenticationPassphrase = CryptographyHelper.LegacyDecrypt(br.ReadString());
            PrivacyMethod = (PrivacyMethodTypes)br.ReadByte();
            PrivacyPassphrase = CryptographyHelper.LegacyDecrypt(br.ReadString());
        }
    }
}
