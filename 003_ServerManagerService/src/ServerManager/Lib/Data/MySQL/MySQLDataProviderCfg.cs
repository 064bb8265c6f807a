/*
 * Reads the MySQL settings that DataProviderCfg hands off to after it reads the MySQL kind byte,
 * using the same reader. The version must be 1, and the stored user and password are each passed
 * through CryptographyHelper.LegacyDecrypt before they are kept.
 */
using System;
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Data.MySQL
{
    /// <summary>
    /// MySQL database: version byte, host, database, the encoded user and password, then the
    /// connection and command timeouts in seconds.
    /// </summary>
    public class MySQLDataProviderCfg : BaseDataProviderCfg
    {
        private const byte VERSION_1 = 1;

        public string Host;
        public string Database;
        public string User;
        public string Pswd;
        public int ConnectionTimeout;
        public int CommandTimeout;

        public MySQLDataProviderCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("MySQLDataProviderCfg: Invalid version");

            Host = br.ReadString();
            Database = br.ReadString();
            // Both the user and the password are decoded here, whereas the SMS and SFTP records
            // decode only the password and keep the user as read.
            User = CryptographyHelper.LegacyDecrypt(br.ReadString());
            Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
            ConnectionTimeout = br.ReadInt32();
            CommandTimeout = br.ReadInt32();
        }

        public override DataProviderTypes Type
        {
            get { return DataProviderTypes.MySQL; }
        }
    }
}
