/*
 * Holds what a text log filter criterion matches: the Files text, the Text, and whether Text is
 * read as a regular expression. The three are written to a binary stream after the base model's
 * fields.
 */
using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>What a text log filter matches: text the entry holds, or a regular expression.</summary>
    [Serializable]
    public class TextLogFilterCriteriaModel : BaseModel
    {
        public string Files { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public bool UseRegEx { get; set; }

        public TextLogFilterCriteriaModel() { }
        public TextLogFilterCriteriaModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Reads in the order SerializeOut writes: base fields, Files, Text, UseRegEx. Changing one
        /// side alone misreads every field after it.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Files = br.ReadString();
            Text = br.ReadString();
            UseRegEx = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Files);
            bw.WriteString(Text);
            bw.Write(UseRegEx);
        }
    }
}
