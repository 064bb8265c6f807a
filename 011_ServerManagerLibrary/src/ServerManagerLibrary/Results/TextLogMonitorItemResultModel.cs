using System;
using System.Collections.Generic;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// What one read of a text log file did: the file's size and time, the byte range read (From
    /// to LastKnownLength, where the next read starts), the last entry read (to find the place
    /// again in a file that was truncated), text of an unfinished single-line entry, and the
    /// entries kept.
    /// </summary>
    [Serializable]
    public class TextLogMonitorItemResultModel : BaseItemResultModel
    {
        /// <summary>The name of the item (its mask): the key.</summary>
        public string Name => Key;
        public ulong Size { get; set; }
        public DateTime LastModifiedDT { get; set; }
        public long From { get; set; }
        public long LastKnownLength { get; set; } = -1;
        public TextLogEntry LastEntry { get; set; }
        public string PendingSingleLineData { get; set; }
        public int NumberOfEntriesDownloaded { get; set; }
        public List<TextLogEntry> Entries { get; set; } = new List<TextLogEntry>();
        /// <summary>Why the file fired (a filter, the size, its growth, being idle).</summary>
        public TextLogMonitorTriggerTypes TriggerTypes { get; set; }
        public override string TriggerMessage { get; set; }
        public int NumberOfEntriesFiltered { get; set; }
        public int NumberOfEntriesWritten { get; set; }
        /// <summary>The size of the previous run, which the change is measured from.</summary>
        public ulong LastKnownSize { get; set; }
        public long DeltaSize { get; set; }
        public int DeltaPercent { get; set; }
        /// <summary>Since when the file has not changed, and for how long.</summary>
        public DateTime FirstModifiedDT { get; set; }
        public TimeSpan IdleTS { get; set; }

        public string SizeString => XPlatformShared.Formatting.BinarySize.Format(Size);

        /// <summary>The row of a text log monitor's files table: level, status, name, size, message.</summary>
        public object[] ToRow() => new object[] { State.ToLevel(), State.ToString(), FileName ?? Key, SizeString, TriggerMessage ?? Message };

        public TextLogMonitorItemResultModel() { }
        public TextLogMonitorItemResultModel(string mask) : base(mask, null) { }
        public TextLogMonitorItemResultModel(string mask, string fileName) : base(mask, fileName) { }
        public TextLogMonitorItemResultModel(BinaryReader br) : base(br) { }
        public TextLogMonitorItemResultModel(string mask, string fileName, ResultState state, string message) : base(mask, fileName)
        {
            State = state;
            Message = message;
        }
        public TextLogMonitorItemResultModel(string mask, ResultState state, string message) : this(mask, null, state, message) { }
        /// <summary>The result of a file mask whose reading failed.</summary>
        public TextLogMonitorItemResultModel(string mask, Exception ex) : base(mask, null)
        {
            Exception = ex;
            Message = ex?.Message;
        }

        /// <summary>
        /// E.g. "Reading  Entries: 12  From: 0  To: 512".
        /// </summary>
        public string DownloadMessage => Resources.READING.AppendKvps(new Dictionary<string, object>
        {
            { Resources.ENTRIES, NumberOfEntriesDownloaded },
            { Resources.FROM, From },
            { Resources.TO, LastKnownLength },
        });

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Size = br.ReadUInt64();
            LastModifiedDT = br.ReadDateTime();
            From = br.ReadInt64();
            LastKnownLength = br.ReadInt64();
            LastEntry = br.ReadBoolean() ? ReadEntry(br) : null;
            PendingSingleLineData = ReadNullableString(br);
            NumberOfEntriesDownloaded = br.ReadInt32();
            TriggerTypes = (TextLogMonitorTriggerTypes)br.ReadByte();
            TriggerMessage = ReadNullableString(br);
            NumberOfEntriesFiltered = br.ReadInt32();
            NumberOfEntriesWritten = br.ReadInt32();
            LastKnownSize = br.ReadUInt64();
            DeltaSize = br.ReadInt64();
            DeltaPercent = br.ReadInt32();
            FirstModifiedDT = new DateTime(br.ReadInt64());
            IdleTS = new TimeSpan(br.ReadInt64());
            var count = br.ReadInt32();
            Entries = new List<TextLogEntry>(count);
            for (int i = 0; i < count; i++)
            {
                Entries.Add(ReadEntry(br));
            }
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Size);
            bw.Write(LastModifiedDT);
            bw.Write(From);
            bw.Write(LastKnownLength);
            bw.Write(LastEntry != null);
            if (LastEntry != null)
            {
                WriteEntry(bw, LastEntry);
            }
            WriteNullableString(bw, PendingSingleLineData);
            bw.Write(NumberOfEntriesDownloaded);
            bw.Write((byte)TriggerTypes);
            WriteNullableString(bw, TriggerMessage);
            bw.Write(NumberOfEntriesFiltered);
            bw.Write(NumberOfEntriesWritten);
            bw.Write(LastKnownSize);
            bw.Write(DeltaSize);
            bw.Write(DeltaPercent);
            bw.Write(FirstModifiedDT.Ticks);
            bw.Write(IdleTS.Ticks);
            bw.Write(Entries.Count);
            foreach (var entry in Entries)
            {
                WriteEntry(bw, entry);
            }
        }

        /// <summary>
        /// An entry travels as its index, time and message; its columns as key and text.
        /// </summary>
        private static void WriteEntry(BinaryWriter bw, TextLogEntry e)
        {
            bw.Write(e.Index);
            bw.Write(e.DateTime);
            bw.WriteString(e.Message);
            bw.Write(e.ColumnValueModels.Count);
            foreach (var column in e.ColumnValueModels.Values)
            {
                column.Column.SerializeOut(bw);
                bw.WriteString(column.Value?.ToString());
            }
        }

        private static TextLogEntry ReadEntry(BinaryReader br)
        {
            var e = new TextLogEntry(null) { Index = br.ReadInt32(), DateTime = br.ReadDateTime() };
            e.Message = br.ReadString();
            var count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                e.AddColumn(new ColumnModel(br), br.ReadString());
            }
            return e;
        }
    }
}
