using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Checks the physical memory in use, in percent, against a warning and a critical threshold.
    /// </summary>
    [Serializable]
    public class MemoryMonitorModel : BaseTemplateTypeModel
    {
        public FloatThresholdModel WarningThresholdModel { get; set; } = new FloatThresholdModel();
        public FloatThresholdModel CritcalThresholdModel { get; set; } = new FloatThresholdModel();
        /// <summary>Whether the processes using the most memory are read and shown.</summary>
        public bool ShowProcessDetail { get; set; }

        public MemoryMonitorModel() { }
        public MemoryMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Memory;

        public override bool UsesManagementScope => true;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            WarningThresholdModel = new FloatThresholdModel(br);
            CritcalThresholdModel = new FloatThresholdModel(br);
            ShowProcessDetail = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WarningThresholdModel.SerializeOut(bw);
            CritcalThresholdModel.SerializeOut(bw);
            bw.Write(ShowProcessDetail);
        }
    }
}
