/*
 * Keeps a syslog filter's host list, match text and regex switch, and carries them through a
 * binary stream after the base fields, in the same order on both sides.
 */
using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>What a syslog filter matches: the sending hosts (comma-separated, empty for any) and text the message holds.</summary>
    [Serializable]
    public class SyslogFilterCriteriaModel : BaseModel
    {
        /// <summary>
        /// Both strings start empty rather than null, so a new filter already has text values.
        /// </summary>
        public string Hosts { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public bool UseRegEx { get; set; }

        public SyslogFilterCriteriaModel() { }
        public SyslogFilterCriteriaModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Hosts = br.ReadString();
            Text = br.ReadString();
            // The switch is one boolean byte, read last to match where SerializeOut writes it.
            UseRegEx = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Hosts);
            bw.WriteString(Text);
            bw.Write(UseRegEx);
        }
    }
}
