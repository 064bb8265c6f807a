/*
 * Holds a disk space monitor's warning and critical thresholds on top of its base disk monitor's
 * settings, and writes them after the base class's fields so SerializeIn reads them back in the
 * same order.
 */
using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Checks the space in use on each disk, in percent, against a warning and a critical threshold.
    /// </summary>
    [Serializable]
    public class DiskSpaceMonitorModel : BaseDiskMonitorModel<DiskSpaceMonitorItemModel>
    {
        public FloatThresholdModel WarningThresholdModel { get; set; } = new FloatThresholdModel();
        public FloatThresholdModel CritcalThresholdModel { get; set; } = new FloatThresholdModel();

        public DiskSpaceMonitorModel() { }
        public DiskSpaceMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.DiskSpaceMonitor;

        public override bool UsesManagementScope => true;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // Warning is read before critical, matching SerializeOut; swapping either side would
            // exchange the two thresholds in saved models.
            WarningThresholdModel = new FloatThresholdModel(br);
            CritcalThresholdModel = new FloatThresholdModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WarningThresholdModel.SerializeOut(bw);
            CritcalThresholdModel.SerializeOut(bw);
        }
    }
}
