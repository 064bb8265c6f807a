/*
 * Reads an idle file template: after base(br) and version 1, a two-byte count of idle file masks
 * follows, each read in turn, then the missing-file flag and last the critical actions. MaskCfg
 * here resolves to the idle file variant in this namespace, and ActionsCfg starts reading only
 * after every mask and the flag.
 */
using System.Collections.Generic;
using System.IO;
using ServerManager.Lib.Actions;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.TextLog.IdleFile
{
    public class IdleFileTemplateCfg : BaseTemplateTypeCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public List<MaskCfg> MaskCfgs = new List<MaskCfg>();
        public bool IgnoreFileNotFoundErrors;
        public ActionsCfg CriticalActionsCfg;

        #endregion

        public IdleFileTemplateCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            ushort count = br.ReadUInt16();

            for (ushort i = 0; i < count; i++)
            {
                MaskCfgs.Add(new MaskCfg(br));
            }

            IgnoreFileNotFoundErrors = br.ReadBoolean();
            CriticalActionsCfg = new ActionsCfg(br);                

        }
    }
}
