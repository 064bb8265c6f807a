/*
 * Reads a text log monitor template: after base(br) and version 1, a two-byte count of monitor
 * masks follows, each read in sequence, and then the missing-file flag. MaskCfg here is the
 * monitor variant from this namespace, not the consolidation or idle file one.
 */
using System.Collections.Generic;
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.TextLog.Monitor
{
    public class TextLogMonitorTemplateCfg : BaseTemplateTypeCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public List<MaskCfg> MaskCfgs = new List<MaskCfg>();
        public bool IgnoreFileNotFoundErrors;
        
        #endregion

        public TextLogMonitorTemplateCfg(BinaryReader br) : base(br)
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
        }
    }
}
