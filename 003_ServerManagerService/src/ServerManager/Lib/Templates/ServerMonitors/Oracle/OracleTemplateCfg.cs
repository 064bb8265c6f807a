/*
 * Reads an Oracle monitor template after base(br), version 1 only: connection type, database,
 * security choice, credentials, two four-byte timeouts and the SQL command, in that order.
 */
using System.IO;
using ServerManager.Lib.Data.Oracle;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Oracle
{
    public class OracleTemplateCfg : BaseServerMonitorTemplateCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public OracleConnectionTypes ConnectionType;
        public string Database;
        public string UserName;
        public string Pswd;
        public bool IntegratedSecurity;
        /// <summary>
        /// A successful constructor always replaces these initial values with values from the
        /// stream.
        /// </summary>
        public int ConnectionTimeout = 15;
        public int CommandTimeout = 30;
        public string SqlCommand;

        #endregion

        public OracleTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            ConnectionType = (OracleConnectionTypes)br.ReadByte();
            Database = br.ReadString();

            // The credentials follow the IntegratedSecurity flag but are always stored, and they
            // pass through CryptographyHelper.LegacyDecrypt whatever the flag holds.
            IntegratedSecurity = br.ReadBoolean();
            UserName = CryptographyHelper.LegacyDecrypt(br.ReadString());
            Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());

            ConnectionTimeout = br.ReadInt32();
            CommandTimeout = br.ReadInt32();
            SqlCommand = br.ReadString();
        }
    }
}
