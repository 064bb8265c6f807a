/*
 * Identifies a text log by data provider id, host and log name, read from a stream in that order.
 */
using System.IO;

namespace ServerManager.Lib.LogRepository
{
    public class RepositoryTextLogId
    {
        public uint DataProviderCfgId;
        public string Host;
        public string Log;

        public RepositoryTextLogId(BinaryReader br)
        {
            DataProviderCfgId = br.ReadUInt32();
            Host = br.ReadString();
            Log = br.ReadString();
        }
    }
}
