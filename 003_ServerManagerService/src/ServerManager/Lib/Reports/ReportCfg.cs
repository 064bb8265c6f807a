using System;
using System.IO;
using ServerManager.Lib.Actions;
using ServerManager.Lib.Cfgs;
using ServerManager.Lib.Groups;
using ServerManager.Lib.Schedules;

namespace ServerManager.Lib.Reports
{
    /// <summary>
    /// One report from reports.dat: the group-assignment record, then its own version byte, the
    /// run settings (enabled, schedule, history, actions), the report type byte and the settings
    /// of that type.
    /// </summary>
    public class ReportCfg : BaseGroupAssignmentCfg
    {
        private const byte VERSION_1 = 1;

        public EnableDisableCfg EnableDisableCfg;
        public uint ScheduleId;
        public ushort RetainHistoryDays;
        public ActionsCfg ErrorActionsCfg;
        public FkIdsCfg CompleteActionIdsCfg;
        public BaseReportCfg BaseCfg;

        public ReportCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("ReportCfg: Invalid version");

            EnableDisableCfg = new EnableDisableCfg(br);
            ScheduleId = br.ReadUInt32();
            RetainHistoryDays = br.ReadUInt16();
            ErrorActionsCfg = new ActionsCfg(br);
            CompleteActionIdsCfg = new FkIdsCfg(br);

            ReportTypes type = (ReportTypes)br.ReadByte();
            BaseCfg = ReportFactory.CreateBaseCfg(type, br);
        }
    }
}
