using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.CreateProcess
{
    /// <summary>
    /// Reads a template that names a program to run and its arguments.
    /// </summary>
    public class CreateProcessTemplateCfg : BaseServerMonitorTemplateCfg
    {
        private const byte VERSION_1 = 1;

        /// <summary>
        /// Name of file to execute
        /// </summary>
        public string FileName;
        /// <summary>
        /// Command line options to be passed to executing program.
        /// </summary>
        public string Args;
        
        public CreateProcessTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            // Only version 1 is accepted; both strings are always present.
            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            FileName = br.ReadString();
            Args = br.ReadString();
        }
    }
}
