using System;
using System.Collections.Generic;
using System.IO;
using ServerManager.Lib.Groups;
using ServerManager.Lib.Schedules;
using ServerManagerLibrary;

namespace ServerManager.Lib.Hosts
{
    /// <summary>
    /// One host from hosts.dat: the group-assignment record (id, name, description, groups), then
    /// its own version byte and the host fields. Version 2 added the SNMP settings and version 3
    /// the SFTP settings; older records leave them null.
    /// </summary>
    public class HostCfg : BaseGroupAssignmentCfg
    {
        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;
        private const byte VERSION_3 = 3;

        public string Alias;
        public EnableDisableCfg EnableDisableCfg;
        public bool LogonAs;
        public string User;
        public string Pswd;
        public string Domain;
        public bool ManagedByAutoConfigurator;
        public uint AutoConfigId;
        public List<string> EmailAddresses = new List<string>();
        public SnmpClientCfg SnmpClientCfg;
        public SftpClientCfg SftpClientCfg;

        public HostCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_3) || (version == 0)) throw new Exception("HostCfg: Invalid version");

            Alias = br.ReadString();
            EnableDisableCfg = new EnableDisableCfg(br);

            // The credentials are read even when LogonAs is false; user and password are stored
            // encoded, the domain as plain text.
            LogonAs = br.ReadBoolean();
            User = CryptographyHelper.LegacyDecrypt(br.ReadString());
            Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
            Domain = br.ReadString();

            ManagedByAutoConfigurator = br.ReadBoolean();
            AutoConfigId = br.ReadUInt32();

            byte count = br.ReadByte();
            for (byte n = 0; n < count; n++)
                EmailAddresses.Add(br.ReadString());

            if (version > VERSION_1)
                SnmpClientCfg = new SnmpClientCfg(br);

            if (version > VERSION_2)
                SftpClientCfg = new SftpClientCfg(br);
        }
    }
}
