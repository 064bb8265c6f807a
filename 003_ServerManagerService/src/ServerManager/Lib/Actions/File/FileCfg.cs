using System;
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Actions.File
{
    /// <summary>
    /// Writes the alert to a file, from an HTML template; the file is created, overwritten or appended to.
    /// </summary>
    public class FileCfg : BaseActionCfg
    {
        private const byte VERSION_1 = 1;

        public string FileName;
        public string HtmlTemplate;
        public SaveOptions SaveOptions;
        public bool Unicode;

        public FileCfg(BinaryReader br)
            : base()
        {
            byte version = br.ReadByte();
            // Only version 1 is understood; 0 or anything higher throws.
            if ((version > VERSION_1) || (version == 0)) throw new Exception("FileCfg: Invalid version");

            FileName = br.ReadString();
            HtmlTemplate = br.ReadString();
            SaveOptions = (SaveOptions)br.ReadByte();
            Unicode = br.ReadBoolean();
        }

        /// <summary>
        /// Type of action config.
        /// </summary>
        public override ActionTypes Type
        {
            get { return ActionTypes.File; }
        }
    }
}
