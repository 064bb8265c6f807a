using System;
using System.Collections.Generic;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// What one download of an event log did: from when it read, and how many entries it read,
    /// skipped as already sent, dropped by the filter and sent.
    /// </summary>
    [Serializable]
    public class EventLogConsolidationItemResultModel : BaseItemResultModel
    {
        public DateTime DownloadFromDT { get; set; }
        public int NumberOfEntriesDownloaded { get; set; }
        public int NumberOfDuplicateEntriesDownloaded { get; set; }
        public int NumberOfEntriesFiltered { get; set; }
        public int NumberOfEntriesWritten { get; set; }

        public EventLogConsolidationItemResultModel() { }
        public EventLogConsolidationItemResultModel(string log) : base(log, null) { }
        public EventLogConsolidationItemResultModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Appends the counts to the message and ends the download.
        /// </summary>
        public void SetDownloadMessage()
        {
            Message = (Message ?? string.Empty).AppendKvps(new Dictionary<string, object>
            {
                { Resources.READING, NumberOfEntriesDownloaded },
                { Resources.DUPLICATE, NumberOfDuplicateEntriesDownloaded },
                { Resources.FILTERED, NumberOfEntriesFiltered },
                { Resources.ENTRIES, NumberOfEntriesWritten },
            });
            EndTime = DateTime.Now;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DownloadFromDT = br.ReadDateTime();
            NumberOfEntriesDownloaded = br.ReadInt32();
            NumberOfDuplicateEntriesDownloaded = br.ReadInt32();
            NumberOfEntriesFiltered = br.ReadInt32();
            NumberOfEntriesWritten = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(DownloadFromDT);
            bw.Write(NumberOfEntriesDownloaded);
            bw.Write(NumberOfDuplicateEntriesDownloaded);
            bw.Write(NumberOfEntriesFiltered);
            bw.Write(NumberOfEntriesWritten);
        }
    }
}
