using System;
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Data.SqlServer
{
    /// <summary>
    /// SQL Server database: version byte, host, database, Windows or SQL sign-in (the encoded user
    /// and password are read either way), the timeouts in seconds, then the Unicode and encrypt
    /// flags.
    /// </summary>
    public class SqlServerDataProviderCfg : BaseDataProviderCfg
    {
        private const byte VERSION_1 = 1;

        public string Host;
        public string Database;
        public bool IntegratedSecurity;
        public string User;
        public string Pswd;
        public int ConnectionTimeout;
        public int CommandTimeout;
        public bool Unicode;
        public bool Encrypt;

        public SqlServerDataProviderCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("SqlServerDataProviderCfg: Invalid version");

            Host = br.ReadString();
            Database = br.ReadString();
            IntegratedSecurity = br.ReadBoolean();
            User = CryptographyHelper.LegacyDecrypt(br.ReadString());
            Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
            ConnectionTimeout = br.ReadInt32();
            CommandTimeout = br.ReadInt32();
            Unicode = br.ReadBoolean();
            Encrypt = br.ReadBoolean();
        }

        public override DataProviderTypes Type
        {
            get { return DataProviderTypes.SqlServer; }
        }
    }
}
