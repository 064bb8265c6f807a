using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A regular expression whose named groups become columns of the entries it matches.
    /// </summary>
    [Serializable]
    public class RegExModel : BaseModel
    {
        public bool Enabled { get; set; } = true;
        public string Pattern { get; set; }

        public RegExModel() { }
        public RegExModel(BinaryReader br) : base(br) { }

        /// <summary>The expression as it is matched.</summary>
        public string GetActualValue() => Pattern ?? string.Empty;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Enabled = br.ReadBoolean();
            Pattern = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Enabled);
            bw.WriteString(Pattern);
        }

        public override string ToString()
        {
            return Pattern;
        }
    }
}
