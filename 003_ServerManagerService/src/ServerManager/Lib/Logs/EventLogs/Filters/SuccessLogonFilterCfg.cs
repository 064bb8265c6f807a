/*
 * Settings for the successful logon filter. After a version byte that must be 1, it reads a UInt32
 * bit set of types, user and client workstation strings, a validity flag, a logon type byte and a
 * group-by string.
 */
using ServerManager.Lib.Filters;
using FilterTypes = ServerManager.Lib.Filters.FilterTypes;
using ServerManagerLibrary;
using System;
using System.IO;

namespace ServerManager.Lib.Logs.EventLogs.Filters
{
    public class SuccessLogonFilterCfg : BaseFilterCfg
    {
        /// <summary>
        /// The constructor overwrites the initial values of types and logonType, because it reads
        /// every field or throws.
        /// </summary>
        uint types = 119472135;
        string user;
        string clientWorkstation;
        bool logonTypeIsValid;
        LogonTypes logonType = LogonTypes.RemoteInteractive;
        string groupBy;

        const byte VERSION_1 = 1;

        public SuccessLogonFilterCfg(BinaryReader br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
                throw new Exception("SuccessLogonFilterCfg: Invalid version");

            types = br.ReadUInt32();
            user = br.ReadString();
            clientWorkstation = br.ReadString();
            // The validity flag and the logon type byte are both read, whatever the flag's value.
            logonTypeIsValid = br.ReadBoolean();
            logonType = (LogonTypes)br.ReadByte();

            // A stored All is narrowed to RemoteInteractive, so LogonType never returns All.
            if (logonType == LogonTypes.All)
                logonType = LogonTypes.RemoteInteractive;

            // The group-by string comes last, after the logon type byte.
            groupBy = br.ReadString();
        }

        public override FilterTypes Type
        {
            get { return FilterTypes.EventLogSuccessLogon; }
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
        public bool LogonTypeIsValid
        {
            get
            {
                return logonTypeIsValid;
            }
        }
        public LogonTypes LogonType
        {
            get
            {
                return logonType;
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
