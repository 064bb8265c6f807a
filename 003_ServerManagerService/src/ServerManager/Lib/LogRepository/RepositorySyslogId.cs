/*
 * Identifies a syslog source by data provider id and then host name, read from a stream in that
 * order.
 */
using System.IO;

namespace ServerManager.Lib.LogRepository
{
    public class RepositorySyslogId
    {
        public uint DataProviderCfgId;
        public string Host;

        public RepositorySyslogId(BinaryReader br)
        {
            DataProviderCfgId = br.ReadUInt32();
            Host = br.ReadString();
        }
    }
}
