using System;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// How a text log is split into entries: one entry per line, or lines joined by a delimiter
    /// (see DelimiterTypes); Unicode reads the file as UTF-16.
    /// </summary>
    [Serializable]
    public class EntryPatternModel : BaseModel
    {
        public bool Unicode { get; set; }
        public bool DelimitLines { get; set; }
        public DelimiterTypes DelimiterType { get; set; }
        public string Delimiter { get; set; } = string.Empty;
        public string EndDelimiter { get; set; } = string.Empty;
        public bool UseRegEx { get; set; }

        public EntryPatternModel() { }
        public EntryPatternModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// The entries of the service's own log file: each starts with its level in angle brackets
        /// ("&lt;Info&gt; 01/31/2024 10:00:00 ..."), as FileLogger writes it.
        /// </summary>
        public static EntryPatternModel GetServiceLogFileEntryPatternModel()
        {
            return new EntryPatternModel
            {
                DelimitLines = true,
                DelimiterType = DelimiterTypes.PREDEFINED,
                Delimiter = string.Join(";", Enum.GetNames(typeof(XPlatformShared.Level)).Select(n => "<" + n + ">")),
            };
        }

        /// <summary>
        /// True when the line starts with one of the predefined entry prefixes.
        /// </summary>
        public static bool IsNewLogEntry(string[] prefixes, string line)
        {
            return line != null && prefixes != null && prefixes.Any(i => line.StartsWith(i, StringComparison.Ordinal));
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Unicode = br.ReadBoolean();
            DelimitLines = br.ReadBoolean();
            DelimiterType = (DelimiterTypes)br.ReadByte();
            Delimiter = br.ReadString();
            EndDelimiter = br.ReadString();
            UseRegEx = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Unicode);
            bw.Write(DelimitLines);
            bw.Write((byte)DelimiterType);
            bw.WriteString(Delimiter);
            bw.WriteString(EndDelimiter);
            bw.Write(UseRegEx);
        }
    }
}
