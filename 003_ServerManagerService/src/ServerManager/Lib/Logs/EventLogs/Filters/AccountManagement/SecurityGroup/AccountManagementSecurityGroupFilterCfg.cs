/*
 * Settings for the security group account management filter: a group name and a group-by flag,
 * read after a version byte.
 */
using ServerManager.Lib.Filters;
using System;
using System.IO;

namespace ServerManager.Lib.Logs.EventLogs.Filters.AccountManagement.SecurityGroup
{
    public class AccountManagementSecurityGroupFilterCfg : BaseFilterCfg
    {
        string groupName;
        bool groupBy;

        const byte VERSION_1 = 1;

        public AccountManagementSecurityGroupFilterCfg(BinaryReader br)
        {
            byte version = br.ReadByte();

            // Only version 1 is accepted; version 0 or anything higher throws a plain Exception.
            if (version > VERSION_1 || version == 0)
                throw new Exception("SecurityGroupManagementFilterCfg: Invalid version");

            // The group name string comes before the Boolean in the stream.
            groupName = br.ReadString();
            groupBy = br.ReadBoolean();
        }

        public override FilterTypes Type
        {
            get { return FilterTypes.EventLogAccountManagementSecurityGroup; }
        }

        public string GroupName
        {
            get
            {
                return groupName;
            }
        }
        public bool GroupBy
        {
            get
            {
                return groupBy;
            }
        }
    }
}
