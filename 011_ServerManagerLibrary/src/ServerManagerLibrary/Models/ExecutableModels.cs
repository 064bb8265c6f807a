using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Which schedule an executable runs on, and which one while its last result is an error or
    /// worse (0: the regular one).
    /// </summary>
    [Serializable]
    public class SchedulesModel : BaseModel
    {
        public uint ScheduleId { get; set; }
        public uint ErrorScheduleId { get; set; }
        /// <summary>Whether the error schedule also runs in between the regular ranged runs.</summary>
        public bool ErrorFrequencyEnabled { get; set; }

        public SchedulesModel() { }
        public SchedulesModel(BinaryReader br) : base(br) { }

        public bool References(ScheduleModel model) => model.Id != 0 && (ScheduleId == model.Id || ErrorScheduleId == model.Id);

        public void RemoveReferences(ScheduleModel model)
        {
            if (ScheduleId == model.Id)
                ScheduleId = 0;
            if (ErrorScheduleId == model.Id)
                ErrorScheduleId = 0;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ScheduleId = br.ReadUInt32();
            ErrorScheduleId = br.ReadUInt32();
            ErrorFrequencyEnabled = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ScheduleId);
            bw.Write(ErrorScheduleId);
            bw.Write(ErrorFrequencyEnabled);
        }
    }

    /// <summary>
    /// When actions fire: duplicate triggers suppressed or not, and whether an alert clears itself
    /// after Interval (ticks) from its first trigger.
    /// </summary>
    [Serializable]
    public class ActionRulesModel : BaseModel
    {
        /// <summary>The 2018 form of Interval: FrequencyValue Units.</summary>
        public uint FrequencyValue
        {
            get => frequencyValue;
            set { frequencyValue = value; Interval = ToInterval(); }
        }
        private uint frequencyValue;
        public ThrottlePeriodTypes Units
        {
            get => units;
            set { units = value; Interval = ToInterval(); }
        }
        private ThrottlePeriodTypes units = ThrottlePeriodTypes.MINUTE;
        private long ToInterval() => new FrequencyThresholdModel { Value = (int)frequencyValue, Units = ThrottlePeriodHelper.Convert(units) }.Duration.Ticks;
        
        public bool SuppressDuplicateTriggers { get; set; }
        public bool AutoClear { get; set; }
        public long Interval { get; set; }
        /// <summary>Fire the error actions only while the host's other monitors are OK.</summary>
        public bool OnlyFireWhenSiblingsAreOK { get; set; }

        public ActionRulesModel() { }
        public ActionRulesModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            SuppressDuplicateTriggers = br.ReadBoolean();
            AutoClear = br.ReadBoolean();
            Interval = br.ReadInt64();
            OnlyFireWhenSiblingsAreOK = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(SuppressDuplicateTriggers);
            bw.Write(AutoClear);
            bw.Write(Interval);
            bw.Write(OnlyFireWhenSiblingsAreOK);
        }
    }

    /// <summary>What the scheduler, the history and the audit need of anything that runs.</summary>
    public interface IExecutableModel
    {
        uint Id { get; }
        string Name { get; }
        ExecutionEnabledModel ExecutionEnabledModel { get; }
        SchedulesModel SchedulesModel { get; }
        /// <summary>The ids that key its state and history (its id; a host's and template's ids for a monitor).</summary>
        uint[] GetKeyParameters();
        /// <summary>The kind of executable, as its state and history file names start.</summary>
        string KeyCode { get; }
    }

    /// <summary>
    /// A stored item that runs on a schedule (report, auto-configuration): whether it runs, its
    /// schedules, the actions it fires when it starts, completes, errs and recovers, its action
    /// rules, and whether each run is audited (assigned to whom, due after how many days).
    /// </summary>
    [Serializable]
    public abstract class BaseExecutableModel : BaseGroupAssignmentModel, IExecutableModel
    {
        /// <summary>Days the run history is kept (the 2018 setting; not saved).</summary>
        public ushort RetainHistoryDays { get; set; }
        
        public string Description { get; set; }
        public string KeyCode => GetType().Name;
        public ExecutionEnabledModel ExecutionEnabledModel { get; set; } = new ExecutionEnabledModel();
        public SchedulesModel SchedulesModel { get; set; } = new SchedulesModel();
        public FkIdsModel OnStartActionIdsModel { get; set; } = new FkIdsModel();
        public FkIdsModel OnCompleteActionIdsModel { get; set; } = new FkIdsModel();
        public FkIdsModel OnErrorActionIdsModel { get; set; } = new FkIdsModel();
        public FkIdsModel OnRecoverActionIdsModel { get; set; } = new FkIdsModel();
        public ActionRulesModel ActionRulesModel { get; set; } = new ActionRulesModel();
        public bool IsAudit { get; set; }
        public string AssignedTo { get; set; }
        public bool IsDueDaysEnabled { get; set; }
        public ushort DueDays { get; set; }

        public bool Enabled
        {
            get => ExecutionEnabledModel.Enabled;
            set => ExecutionEnabledModel.Enabled = value;
        }

        protected BaseExecutableModel() { }
        protected BaseExecutableModel(BinaryReader br) : base(br) { }

        public virtual uint[] GetKeyParameters() => new[] { Id };

        /// <summary>Whether it uses the schedule or fires the action.</summary>
        public virtual bool References(BasePkNameModel model)
        {
            switch (model)
            {
                case ScheduleModel scheduleModel:
                    return SchedulesModel.References(scheduleModel);
                case ActionModel _:
                    return OnStartActionIdsModel.ContainsId(model.Id) || OnCompleteActionIdsModel.ContainsId(model.Id)
                        || OnErrorActionIdsModel.ContainsId(model.Id) || OnRecoverActionIdsModel.ContainsId(model.Id);
            }
            return false;
        }

        public virtual void RemoveReferences(BasePkNameModel model)
        {
            switch (model)
            {
                case ScheduleModel scheduleModel:
                    SchedulesModel.RemoveReferences(scheduleModel);
                    break;
                case ActionModel _:
                    OnStartActionIdsModel.RemoveId(model.Id);
                    OnCompleteActionIdsModel.RemoveId(model.Id);
                    OnErrorActionIdsModel.RemoveId(model.Id);
                    OnRecoverActionIdsModel.RemoveId(model.Id);
                    break;
            }
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Description = br.ReadString();
            ExecutionEnabledModel = new ExecutionEnabledModel(br);
            SchedulesModel = new SchedulesModel(br);
            OnStartActionIdsModel = new FkIdsModel(br);
            OnCompleteActionIdsModel = new FkIdsModel(br);
            OnErrorActionIdsModel = new FkIdsModel(br);
            OnRecoverActionIdsModel = new FkIdsModel(br);
            ActionRulesModel = new ActionRulesModel(br);
            IsAudit = br.ReadBoolean();
            AssignedTo = br.ReadString();
            IsDueDaysEnabled = br.ReadBoolean();
            DueDays = br.ReadUInt16();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Description);
            ExecutionEnabledModel.SerializeOut(bw);
            SchedulesModel.SerializeOut(bw);
            OnStartActionIdsModel.SerializeOut(bw);
            OnCompleteActionIdsModel.SerializeOut(bw);
            OnErrorActionIdsModel.SerializeOut(bw);
            OnRecoverActionIdsModel.SerializeOut(bw);
            ActionRulesModel.SerializeOut(bw);
            bw.Write(IsAudit);
            bw.WriteString(AssignedTo);
            bw.Write(IsDueDaysEnabled);
            bw.Write(DueDays);
        }
    }
}
