/*
 * Reads an Active Directory monitor template after base(br), version 1 only. The user name and
 * password pass through CryptographyHelper.LegacyDecrypt as they are read, while the path and
 * domain are kept as stored.
 */
using System.IO;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.ActiveDirectory
{
    public class ActiveDirectoryTemplateCfg : BaseServerMonitorTemplateCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public string Path;
        public bool Authenticate;
        public string UserName;
        public string Pswd;
        public string Domain;

        #endregion

        public ActiveDirectoryTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            Path = br.ReadString();
            Authenticate = br.ReadBoolean();
            // Both credential strings are always present in the stream, even when Authenticate is
            // false.
            UserName = CryptographyHelper.LegacyDecrypt(br.ReadString());
            Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
            Domain = br.ReadString();
        }
    }
}
