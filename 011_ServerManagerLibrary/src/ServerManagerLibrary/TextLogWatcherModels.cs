using System;
using System.Collections.Generic;
using System.IO;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The file system object's live text log event: the page of entries a viewer shows.
    /// </summary>
    public delegate void EntryReceivedEventDelegate(RealTimeTextLogReadResponse readResponse);

    /// <summary>
    /// A page of a text log read live (tailed or paged through): the entries of the page, with
    /// the page position and counts of the base response.
    /// </summary>
    [Serializable]
    public class RealTimeTextLogReadResponse : BaseReadResponse
    {
        public string Host { get; set; }
        public string Log { get; set; }
        public List<TextLogEntry> Entries { get; set; } = new List<TextLogEntry>();

        public RealTimeTextLogReadResponse() { }
        public RealTimeTextLogReadResponse(Exception e) : base(e) { }
        public RealTimeTextLogReadResponse(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Host = br.ReadString();
            Log = br.ReadString();
            Entries = new List<TextLogEntry>();
            for (int i = br.ReadInt32(); i > 0; i--)
            {
                Entries.Add(new TextLogEntry(null, br));
            }
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Host);
            bw.WriteString(Log);
            bw.Write(Entries.Count);
            foreach (var entry in Entries)
            {
                entry.SerializeOut(bw);
            }
        }
    }
}
