using System;
using System.IO;

namespace ServerManager.Lib.Actions.SnmpTrap
{
    /// <summary>
    /// Sends an SNMP trap carrying the message.
    /// </summary>
    public class SnmpTrapCfg : BaseActionCfg
    {
        private const byte VERSION_1 = 1;

        public string Message;

        public SnmpTrapCfg(BinaryReader br)
            : base()
        {
            byte version = br.ReadByte();
            // Only version 1 is understood; 0 or anything higher throws.
            if ((version > VERSION_1) || (version == 0)) throw new Exception("SnmpTrapCfg: Invalid version");

            Message = br.ReadString();
        }

        /// <summary>
        /// Type of action config.
        /// </summary>
        public override ActionTypes Type
        {
            get { return ActionTypes.SnmpTrap; }
        }
    }
}
