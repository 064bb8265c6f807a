/*
 * Reads one directory service entry from a binary stream in a fixed field order, with no version
 * byte. The user name and password pass through CryptographyHelper.LegacyDecrypt before they are
 * stored.
 */
using System.IO;
using ServerManagerWindowsLibrary;
using ServerManagerLibrary;

namespace ServerManager.Lib.DirectoryServices
{
    public class DirectoryServiceCfg
    {
        public uint Id;
        public string Host;
        public string Path;
        public bool Authenticate;
        public string User;
        public string Pswd;
        public string Domain;

        public DirectoryServiceCfg(BinaryReader br)
        {
            Id = br.ReadUInt32();

            Host = br.ReadString();
            Path = br.ReadString();

            // An empty Path takes the host value and Host becomes null, so Host "srv" with Path ""
            // ends as Path "srv" and Host null.
            if (string.IsNullOrEmpty(Path))
            {
                Path = Host;
                Host = null;
            }

            Authenticate = br.ReadBoolean();
            User = CryptographyHelper.LegacyDecrypt(br.ReadString());
            Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
            
            Domain = br.ReadString();
        }
    }
}
