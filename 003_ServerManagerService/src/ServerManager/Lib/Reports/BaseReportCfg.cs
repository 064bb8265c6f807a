using System;
using System.IO;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Reports
{
    /// <summary>
    /// Root of the report-type settings that ReportFactory builds; it reads only its own version
    /// byte, ahead of the subclass fields.
    /// </summary>
    public abstract class BaseReportCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;

        protected BaseReportCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("BaseReportCfg: Invalid version");
        }
    }
}
