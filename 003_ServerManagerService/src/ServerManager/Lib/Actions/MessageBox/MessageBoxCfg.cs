using System;
using System.IO;

namespace ServerManager.Lib.Actions.MessageBox
{
    /// <summary>
    /// Shows a message on the desktop.
    /// </summary>
    public class MessageBoxCfg : BaseActionCfg
    {
        private const byte VERSION_1 = 1;

        public string Message;

        public MessageBoxCfg(BinaryReader br)
            : base()
        {
            byte version = br.ReadByte();
            // Only version 1 is understood; 0 or anything higher throws.
            if ((version > VERSION_1) || (version == 0)) throw new Exception("MessageBoxCfg: Invalid version");

            Message = br.ReadString();
        }

        /// <summary>
        /// Type of action config.
        /// </summary>
        public override ActionTypes Type
        {
            get { return ActionTypes.MessageBox; }
        }
    }
}
