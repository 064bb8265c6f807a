using System.IO;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Groups
{
    /// <summary>
    /// The ids of the groups a record is filed under; id 0 is the top level. Stored like any other
    /// id set.
    /// </summary>
    public class GroupAssignmentsCfg : FkIdsCfg
    {
        public GroupAssignmentsCfg()
        {
        }

        public GroupAssignmentsCfg(BinaryReader br) : base(br)
        {
        }
    }
}
