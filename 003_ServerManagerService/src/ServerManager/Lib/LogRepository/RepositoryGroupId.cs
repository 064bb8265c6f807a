/*
 * Identifies a host group in the repository by two UInt32 values, the data provider id and then
 * the host group id.
 */
using System.IO;

namespace ServerManager.Lib.LogRepository
{
    public class RepositoryGroupId
    {
        public uint DataProviderCfgId;
        public uint HostGroupCfgId;

        public RepositoryGroupId(BinaryReader br)
        {
            DataProviderCfgId = br.ReadUInt32();
            HostGroupCfgId = br.ReadUInt32();
        }
    }
}
