using System;
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Data.Oracle
{
    /// <summary>
    /// Oracle database, no longer imported: version byte, how it is named (EZCONNECT host/service
    /// or a TNS alias), the name, then the encoded user and password. It is read only so the
    /// records after it stay aligned.
    /// </summary>
    public class OracleDataProviderCfg : BaseDataProviderCfg
    {
        private const byte VERSION_1 = 1;

        public OracleConnectionTypes ConnectionType;
        public string DataSource;
        public string User;
        public string Pswd;

        public OracleDataProviderCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("OracleDataProviderCfg: Invalid version");

            ConnectionType = (OracleConnectionTypes)br.ReadByte();
            DataSource = br.ReadString();
            User = CryptographyHelper.LegacyDecrypt(br.ReadString());
            Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
        }

        public override DataProviderTypes Type
        {
            get { return DataProviderTypes.Oracle; }
        }
    }
}
