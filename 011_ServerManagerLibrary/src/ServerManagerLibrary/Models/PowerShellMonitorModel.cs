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

        public PowerShellMonitorModel() { }
        public PowerShellMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.PowerShell;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Script = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Script);
        }
    }
}
