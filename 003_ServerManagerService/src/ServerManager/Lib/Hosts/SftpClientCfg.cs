using System;
using System.IO;
using ServerManager.Lib.Cfgs;
using ServerManagerLibrary;

namespace ServerManager.Lib.Hosts
{
    /// <summary>
    /// How the host's files are reached over SFTP: version byte, the enabled flag, port, user,
    /// the encoded password and the private key file.
    /// </summary>
    public class SftpClientCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;

        public bool Enabled;
        public ushort Port;
        public string User;
        public string Pswd;
        public string KeyFileName;

        public SftpClientCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("SftpClientCfg: Invalid version");

            Enabled = br.ReadBoolean();
            Port = br.ReadUInt16();
            User = br.ReadString();
            Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
            KeyFileName = br.ReadString();
        }
    }
}
