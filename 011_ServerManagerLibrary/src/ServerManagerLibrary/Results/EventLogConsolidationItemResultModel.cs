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
        public uint NumberOfEntriesDownloaded { get; set; }
        public uint NumberOfDuplicateEntriesDownloaded { get; set; }
        public uint NumberOfEntriesFiltered { get; set; }
        public uint NumberOfEntriesWritten { get; set; }
        /// <summary>The message of the trigger of a filter on the log.</summary>
        public override string TriggerMessage { get; set; }
        /// <summary>The newest entries kept (newest first) to find duplicates in the next download.</summary>
        public List<CBEventLogEntry> LastEntries { get; set; }

        /// <summary>How many of the newest entries are kept.</summary>
        public const int MAX_LAST_ENTRIES = 100;

        /// <summary>
        /// Keeps the entry as the newest (element 0); the oldest beyond MAX_LAST_ENTRIES are
        /// dropped.
        /// </summary>
        public void AddToLatestEntryList(CBEventLogEntry entry)
        {
            LastEntries = LastEntries ?? new List<CBEventLogEntry>();
            LastEntries.Insert(0, entry);
            if (LastEntries.Count > MAX_LAST_ENTRIES)
                LastEntries.RemoveRange(MAX_LAST_ENTRIES, LastEntries.Count - MAX_LAST_ENTRIES);
        }

        public EventLogConsolidationItemResultModel() { }
        public EventLogConsolidationItemResultModel(string log) : base(log, null) { }
        public EventLogConsolidationItemResultModel(string log, ResultState state, string message) : base(log, null)
        {
            State = state;
            Message = message;
        }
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
            NumberOfEntriesDownloaded = br.ReadUInt32();
            NumberOfDuplicateEntriesDownloaded = br.ReadUInt32();
            NumberOfEntriesFiltered = br.ReadUInt32();
            NumberOfEntriesWritten = br.ReadUInt32();
            TriggerMessage = ReadNullableString(br);
            LastEntries = null;
            var count = br.ReadInt32();
            if (count >= 0)
            {
                LastEntries = new List<CBEventLogEntry>();
                for (int i = 0; i < count; i++)
                    LastEntries.Add(new CBEventLogEntry(br.ReadString(), br));
            }
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(DownloadFromDT);
            bw.Write(NumberOfEntriesDownloaded);
            bw.Write(NumberOfDuplicateEntriesDownloaded);
            bw.Write(NumberOfEntriesFiltered);
            bw.Write(NumberOfEntriesWritten);
            WriteNullableString(bw, TriggerMessage);
            bw.Write(LastEntries?.Count ?? -1);
            if (LastEntries != null)
            {
                foreach (var entry in LastEntries)
                {
                    bw.WriteString(entry.Log);
                    entry.SerializeOut(bw);
                }
            }
        }
    }
}
