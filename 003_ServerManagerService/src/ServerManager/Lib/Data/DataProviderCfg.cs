using System;
using System.IO;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Data
{
    /// <summary>
    /// One data provider from dataproviders.dat: id and name, then its own version byte, the
    /// description, the role byte, the kind byte and the settings of that kind.
    /// </summary>
    public class DataProviderCfg : BasePkIdCfg
    {
        private const byte VERSION_1 = 1;

        public string Description;
        public DataProviderRoles Role;
        public BaseDataProviderCfg BaseCfg;

        public DataProviderCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("DataProviderCfg: Invalid version");

            Description = br.ReadString();
            Role = (DataProviderRoles)br.ReadByte();

            DataProviderTypes type = (DataProviderTypes)br.ReadByte();
            switch (type)
            {
                case DataProviderTypes.FileSystem:
                    BaseCfg = new FileSystem.FileSystemDataProviderCfg(br);
                    break;
                case DataProviderTypes.SqlServer:
                    BaseCfg = new SqlServer.SqlServerDataProviderCfg(br);
                    break;
                case DataProviderTypes.MySQL:
                    BaseCfg = new MySQL.MySQLDataProviderCfg(br);
                    break;
                case DataProviderTypes.Oracle:
                    BaseCfg = new Oracle.OracleDataProviderCfg(br);
                    break;

                // An unknown kind stops the read, because its length is not known.
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
