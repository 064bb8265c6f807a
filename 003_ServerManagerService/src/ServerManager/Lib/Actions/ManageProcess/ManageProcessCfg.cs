/*
 * Reads a process action from a BinaryReader: a version byte that must be 1, the function byte,
 * then the file name and arguments as length-prefixed strings.
 */
using System;
using System.IO;

namespace ServerManager.Lib.Actions.ManageProcess
{
    /// <summary>
    /// Starts, stops or restarts a program with its arguments.
    /// </summary>
    public class ManageProcessCfg : BaseActionCfg
    {
        private const byte VERSION_1 = 1;

        public ProcessFunction Function;
        public string FileName;
        public string Args;

        public ManageProcessCfg(BinaryReader br)
            : base()
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("ManageProcessCfg: Invalid version");

            // The cast is not checked, so any byte becomes a ProcessFunction value.
            Function = (ProcessFunction)br.ReadByte();
            FileName = br.ReadString();
            Args = br.ReadString();
        }

        /// <summary>
        /// Type of action config.
        /// </summary>
        public override ActionTypes Type
        {
            get { return ActionTypes.ManageProcess; }
        }
    }
}
