/*
 * Carries a PowerShell run's exit code, output text and optional table. It writes them to a binary
 * stream and reads them back. SerializeOut and SerializeIn must keep the same field order, with
 * the base result's fields first.
 */
using System;
using System.IO;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The script's exit code and output.
    /// </summary>
    [Serializable]
    public class PowerShellMonitorResultModel : BaseResultModel
    {
        public int ExitCode { get; set; }
        public string Output { get; set; }
        /// <summary>The script's output as a table (null: none).</summary>
        public DataTableEx DataTable { get; set; }

        public PowerShellMonitorResultModel() { }
        public PowerShellMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ExitCode = br.ReadInt32();
            Output = br.ReadString();
            // A leading boolean tells whether a table follows; false leaves DataTable null without
            // reading further.
            DataTable = br.ReadBoolean() ? new DataTableEx(br) : null;
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ExitCode);
            bw.WriteString(Output);
            bw.Write(DataTable != null);
            DataTable?.SerializeOut(bw);
        }
    }
}
