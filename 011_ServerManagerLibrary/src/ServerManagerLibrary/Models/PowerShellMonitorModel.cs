using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Runs a PowerShell script: critical when it ends with an exit code other than 0.
    /// </summary>
    [Serializable]
    public class PowerShellMonitorModel : BaseTemplateTypeModel
    {
        public string Script { get; set; }
        /// <summary>The name the script is known by (the file it was loaded from).</summary>
        public string FileName { get; set; }
        /// <summary>The columns of the script's output table, in the order of its cells.</summary>
        public ColumnsModel ColumnsModel { get; set; } = new ColumnsModel();
        /// <summary>Whether rows at level Information are left out of the action's table.</summary>
        public bool HideInformation { get; set; }
        /// <summary>Whether rows at level Warning, Error or Critical are left out of the action's table.</summary>
        public bool HideTriggers { get; set; }

        public PowerShellMonitorModel() { }
        public PowerShellMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.PowerShell;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Script = br.ReadString();
            ColumnsModel = new ColumnsModel(br);
            HideInformation = br.ReadBoolean();
            HideTriggers = br.ReadBoolean();
            FileName = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Script);
            ColumnsModel.SerializeOut(bw);
            bw.Write(HideInformation);
            bw.Write(HideTriggers);
            bw.WriteString(FileName);
        }
    }
}
