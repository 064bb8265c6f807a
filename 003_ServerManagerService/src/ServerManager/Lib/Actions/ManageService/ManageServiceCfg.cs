using System;
using System.IO;

namespace ServerManager.Lib.Actions.ManageService
{
    /// <summary>
    /// Starts, stops or restarts a Windows service.
    /// </summary>
    public class ManageServiceCfg : BaseActionCfg
    {
        private const byte VERSION_1 = 1;

        public ServiceFunction Function;
        public string Key;
        public string Name;

        public ManageServiceCfg(BinaryReader br)
            : base()
        {
            byte version = br.ReadByte();
            // Only version 1 is understood; 0 or anything higher throws.
            if ((version > VERSION_1) || (version == 0)) throw new Exception("ManageServiceCfg: Invalid version");

            Function = (ServiceFunction)br.ReadByte();
            // Key is the service's short name; Name is its display name.
            Key = br.ReadString();
            Name = br.ReadString();
        }

        /// <summary>
        /// Type of action config.
        /// </summary>
        public override ActionTypes Type
        {
            get { return ActionTypes.ManageService; }
        }
    }
}
