/*
 * Reads one filter-action assignment from a binary stream, accepting four record versions and
 * filling defaults for fields that older versions lack. Derived assignment types call this
 * constructor first through base(br), so these bytes come before their own version byte and
 * fields. Read order fixes the layout: changing the order or width of any read shifts every later
 * field.
 */
using System.IO;
using ServerManager.Lib.Cfgs;
using ServerManager.Lib.Monitors;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors
{
    public abstract class BaseFilterActionAssignmentCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;
        private const byte VERSION_3 = 3;
        private const byte VERSION_4 = 4;

        #region Properties

        public uint FilterId;
        public FkIdsCfg ActionIdsCfg;
        public int SortValue;
        public bool FrequencyEnabled;
        public string FrequencyOperand;
        public uint FrequencyValue;
        public uint FrequencyPeriod;
        public ThrottlePeriodTypes FrequencyPeriodUnits;
        public bool SuppressionEnabled;
        public uint SuppressionValue;
        public uint SuppressionPeriod;
        public ThrottlePeriodTypes SuppressionPeriodUnits;
        public bool SetMonitorState;
        public MonitorStates MonitorState;

        #endregion

        public BaseFilterActionAssignmentCfg(BinaryReader br)
        {
            // Versions 1 to 4 are accepted; 0 or anything above 4 throws before any field is read.
            byte version = br.ReadByte();

            if (version > VERSION_4 || version == 0)
            {
                throw new VersionException(this, version);
            }

            FilterId = br.ReadUInt32();
            
            // Versions 1 and 2 store a single action id, which is wrapped in a new id list so
            // callers see the same shape for every version; version 3 and later read a full list.
            if (version > VERSION_2)
            {
                ActionIdsCfg = new FkIdsCfg(br);
            }
            else
            {
                ActionIdsCfg = new FkIdsCfg();
                ActionIdsCfg.AddId(br.ReadUInt32());
            }

            // Only version 4 carries SortValue, so earlier records leave it at 0, which
            // RemoveSortOrder in the collection treats as unsorted.
            if (version > VERSION_3)
            {
                SortValue = br.ReadInt32();
            }

            FrequencyEnabled = br.ReadBoolean();
            FrequencyOperand = br.ReadString();
            FrequencyValue = br.ReadUInt32();
            FrequencyPeriod = br.ReadUInt32();
            FrequencyPeriodUnits = (ThrottlePeriodTypes)br.ReadByte();
            SuppressionEnabled = br.ReadBoolean();
            SuppressionValue = br.ReadUInt32();
            SuppressionPeriod = br.ReadUInt32();
            SuppressionPeriodUnits = (ThrottlePeriodTypes)br.ReadByte();

            // Version 1 records lack the monitor-state pair, so they default to setting the state
            // to Warning.
            if (version > VERSION_1)
            {
                SetMonitorState = br.ReadBoolean();
                MonitorState = (MonitorStates)br.ReadByte();
            }
            else
            {
                SetMonitorState = true;
                MonitorState = MonitorStates.Warning;
            }
        }
    }
}
