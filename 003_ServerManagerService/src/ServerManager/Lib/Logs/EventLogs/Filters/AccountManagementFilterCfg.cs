/*
 * Settings for the user account management filter: a user string and a Boolean group flag, read
 * after a version byte that must be 1.
 */
using ServerManager.Lib.Filters;
using System;
using System.IO;

namespace ServerManager.Lib.Logs.EventLogs.Filters
{
    public class AccountManagementFilterCfg : BaseFilterCfg
    {
        string user;
        bool group;

        const byte VERSION_1 = 1;

        public AccountManagementFilterCfg(BinaryReader br)
        {
            byte version = br.ReadByte();

            // Version 0 or any version above 1 throws a plain Exception before any field is read.
            if (version > VERSION_1 || version == 0)
                throw new Exception("AccountManagementFilterCfg: Invalid version");

            user = br.ReadString();
            group = br.ReadBoolean();
        }

        public override FilterTypes Type
        {
            get { return FilterTypes.EventLogAccountManagementUserAccount; }
        }

        public string User
        {
            get
            {
                return user;
            }
        }
        public bool Group
        {
            get
            {
                return group;
            }
        }
    }
}
