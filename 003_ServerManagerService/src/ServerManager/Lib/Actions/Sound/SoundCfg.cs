/*
 * Builds a sound action's settings from a binary record: a version byte, which must be exactly 1
 * because 0 or anything above 1 throws, then the sound file name.
 */
using System;
using System.IO;

namespace ServerManager.Lib.Actions.Sound
{
    /// <summary>
    /// Plays a sound file.
    /// </summary>
    public class SoundCfg : BaseActionCfg
    {
        private const byte VERSION_1 = 1;

        public string FileName;

        public SoundCfg(BinaryReader br)
            : base()
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("SoundCfg: Invalid version");

            FileName = br.ReadString();
        }

        /// <summary>
        /// Type of action config.
        /// </summary>
        public override ActionTypes Type
        {
            get { return ActionTypes.Sound; }
        }
    }
}
