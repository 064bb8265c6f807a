using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Checks the average processor load in percent against a warning and a critical threshold.
    /// </summary>
    [Serializable]
    public class CpuMonitorModel : BaseTemplateTypeModel
    {
        public FloatThresholdModel WarningThresholdModel { get; set; } = new FloatThresholdModel();
        public FloatThresholdModel CritcalThresholdModel { get; set; } = new FloatThresholdModel();
        /// <summary>Whether the processor's description, architecture, clock speed and cores are read and shown.</summary>
        public bool ShowDetail { get; set; }
        /// <summary>Whether the processes using the most CPU are read and shown.</summary>
        public bool ShowProcessDetail { get; set; }

        public CpuMonitorModel() { }
        public CpuMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Cpu;

        public override bool UsesManagementScope => true;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            WarningThresholdModel = new FloatThresholdModel(br);
            CritcalThresholdModel = new FloatThresholdModel(br);
            ShowDetail = br.ReadBoolean();
            ShowProcessDetail = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WarningThresholdModel.SerializeOut(bw);
            CritcalThresholdModel.SerializeOut(bw);
            bw.Write(ShowDetail);
            bw.Write(ShowProcessDetail);
        }
    }
}
