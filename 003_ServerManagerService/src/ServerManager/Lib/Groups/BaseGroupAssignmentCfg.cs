using System;
using System.IO;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Groups
{
    /// <summary>
    /// A named record that can be filed under groups (hosts, templates, reports, schedules,
    /// actions, filters, auto-configs): after the id and name come its own version byte, the
    /// description and the group ids.
    /// </summary>
    public abstract class BaseGroupAssignmentCfg : BasePkIdCfg
    {
        private const byte VERSION_1 = 1;

        public string Description;
        public GroupAssignmentsCfg GroupAssignmentsCfg;

        protected BaseGroupAssignmentCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("BaseGroupAssignmentCfg: Invalid version");

            Description = br.ReadString();
            GroupAssignmentsCfg = new GroupAssignmentsCfg(br);
        }
    }
}
