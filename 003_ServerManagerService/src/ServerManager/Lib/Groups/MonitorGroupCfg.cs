using System;
using System.IO;

namespace ServerManager.Lib.Groups
{
    /// <summary>
    /// A monitor hierarchy group: the group record, then its own version byte and the two flags
    /// that say which actions of the members are dropped while a parent is failing.
    /// </summary>
    public class MonitorGroupCfg : BaseGroupCfg
    {
        private const byte VERSION_1 = 1;

        public bool DropTriggerActions;
        public bool DropRecoveryActions;

        public MonitorGroupCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("MonitorGroupCfg: Invalid version");

            DropTriggerActions = br.ReadBoolean();
            DropRecoveryActions = br.ReadBoolean();
        }
    }
}
