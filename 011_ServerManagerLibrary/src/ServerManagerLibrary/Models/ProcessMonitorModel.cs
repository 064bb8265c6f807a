using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Checks that a process runs: critical when no process has the name.
    /// </summary>
    [Serializable]
    public class ProcessMonitorModel : BaseTemplateTypeModel
    {
        /// <summary>The process name without extension, e.g. "notepad".</summary>
        public string ProcessName { get; set; }

        public ProcessMonitorModel() { }
        public ProcessMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Process;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ProcessName = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(ProcessName);
        }
    }
}
