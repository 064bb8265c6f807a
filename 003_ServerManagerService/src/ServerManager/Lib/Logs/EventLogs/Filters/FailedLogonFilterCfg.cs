/*
 * Settings for the failed logon filter: a UInt32 bit set of types, then user, client workstation,
 * failure and group-by strings. They are read after a version byte that must be 1.
 */
using ServerManager.Lib.Filters;
using System;
using System.IO;

namespace ServerManager.Lib.Logs.EventLogs.Filters
{
    public class FailedLogonFilterCfg : BaseFilterCfg
    {
        /// <summary>
        /// The stream always overwrites this initial value, because the only constructor either
        /// reads Types or throws.
        /// </summary>
        uint types = 458767;
        string user;
        string clientWorkstation;
        string failure;
        string groupBy;

        const byte VERSION_1 = 1;

        public FailedLogonFilterCfg(BinaryReader br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
                throw new Exception("FailedLogonFilterCfg: Invalid version");

            // Fields are read strictly in this order, so any change here must match the record
            // layout exactly.
            types = br.ReadUInt32();
            user = br.ReadString();
            clientWorkstation = br.ReadString();
            failure = br.ReadString();
            groupBy = br.ReadString();
        }

        public override FilterTypes Type
        {
            get { return FilterTypes.EventLogFailedLogon; }
        }

        public uint Types
        {
            get
            {
                return types;
            }
        }
        public string User
        {
            get
            {
                return user;
            }
        }
        public string ClientWorkstation
        {
            get
            {
                return clientWorkstation;
            }
        }
        public string Failure
        {
            get
            {
                return failure;
            }
        }
        public string GroupBy
        {
            get
            {
                return groupBy;
            }
        }
    }
}
