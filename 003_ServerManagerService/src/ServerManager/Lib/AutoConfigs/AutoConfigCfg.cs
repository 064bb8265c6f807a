/*
 * Reads one auto-configuration from a binary stream in layers: the base constructors consume the
 * id, name, description and group ids first, then this constructor reads its own version byte and
 * the rest. Nested settings (enable/disable, error actions and the id sets) are read by their own
 * constructors from the same reader, and each moves it past its own bytes. The order of these
 * calls is therefore the file layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ServerManager.Lib.Actions;
using ServerManager.Lib.Cfgs;
using ServerManager.Lib.Groups;
using ServerManager.Lib.Schedules;

namespace ServerManager.Lib.AutoConfigs
{
    /// <summary>
    /// One automatic configuration from autoconfigs.dat: the group-assignment record, then its own
    /// version byte, the run settings (enabled, schedule, history, actions), the directory query
    /// (service, path, domain, filter, exclusions) and what the found hosts are assigned to.
    /// </summary>
    public class AutoConfigCfg : BaseGroupAssignmentCfg
    {
        private const byte VERSION_1 = 1;

        public EnableDisableCfg EnableDisableCfg;
        public uint ScheduleId;
        public ushort RetainHistoryDays;
        public ActionsCfg ErrorActionsCfg;
        public FkIdsCfg CompleteActionIdsCfg;

        public uint DirectoryServiceId;
        public string Path;
        public bool Recurse;
        public string DomainName;
        public uint FilterId;
        public List<string> Exclusions = new List<string>();
        public bool RemoveHostsNotFound;
        public bool SynchronizeHostGroups;

        public FkIdsCfg HostGroupsCfg;
        public FkIdsCfg TemplateGroupsCfg;
        public FkIdsCfg TemplatesCfg;
        public FkIdsCfg ReportGroupsCfg;
        public FkIdsCfg ReportsCfg;

        public AutoConfigCfg(BinaryReader br) : base(br)
        {
            // This version byte comes after the base record's bytes; 0 or a value above 1 throws
            // and stops the whole read.
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("AutoConfigCfg: Invalid version");

            EnableDisableCfg = new EnableDisableCfg(br);
            ScheduleId = br.ReadUInt32();
            RetainHistoryDays = br.ReadUInt16();
            ErrorActionsCfg = new ActionsCfg(br);
            CompleteActionIdsCfg = new FkIdsCfg(br);

            DirectoryServiceId = br.ReadUInt32();
            Path = br.ReadString();
            Recurse = br.ReadBoolean();
            DomainName = br.ReadString();
            FilterId = br.ReadUInt32();

            // Exclusions use a 16-bit count, so up to 65,535 strings, unlike the 32-bit counts
            // inside the id sets.
            ushort count = br.ReadUInt16();
            for (ushort n = 0; n < count; n++)
                Exclusions.Add(br.ReadString());

            RemoveHostsNotFound = br.ReadBoolean();
            SynchronizeHostGroups = br.ReadBoolean();

            // The five id sets come last. FkIdsCfg drops repeated ids, so a set stored with
            // duplicates ends up holding fewer ids than its stored count.
            HostGroupsCfg = new FkIdsCfg(br);
            TemplateGroupsCfg = new FkIdsCfg(br);
            TemplatesCfg = new FkIdsCfg(br);
            ReportGroupsCfg = new FkIdsCfg(br);
            ReportsCfg = new FkIdsCfg(br);
        }
    }
}
