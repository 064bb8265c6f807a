using System;
using System.IO;
using EvriVio;

namespace ServerManager.Lib.Actions.Syslog
{
    /// <summary>
    /// Sends a syslog message to a host.
    /// </summary>
    public class SyslogCfg : BaseActionCfg
    {
        private const byte VERSION_1 = 1;

        public string Host;
        public ushort Port;
        public Facility Facility;
        public bool SetPriority;
        public Priority Priority;
        public string Message;

        public SyslogCfg(BinaryReader br)
            : base()
        {
            byte version = br.ReadByte();
            // Only version 1 is understood; 0 or anything higher throws.
            if ((version > VERSION_1) || (version == 0)) throw new Exception("SyslogCfg: Invalid version");

            Host = br.ReadString();
            Port = br.ReadUInt16();
            Facility = (Facility)br.ReadByte();
            SetPriority = br.ReadBoolean();
            // The priority is read even when SetPriority is false, so the layout stays fixed.
            Priority = (Priority)br.ReadByte();
            Message = br.ReadString();
        }

        /// <summary>
        /// Type of action config.
        /// </summary>
        public override ActionTypes Type
        {
            get { return ActionTypes.Syslog; }
        }
    }
}
