/*
 * Stores one event log's name and its entries after the BaseDat header, as a string, an entry
 * count and each entry. Each CBEventLogEntry is rebuilt with the log name read just before the
 * entries.
 */
using ServerManagerLibrary;
using System.IO;

namespace ServerManagerWindowsLibrary
{
    public class EventLogEntriesDat : BaseDat
    {
        const byte VERSION_1 = 1;

        public string Log;
        public CBEventLogEntry[] Entries;

        protected override byte Version
        {
            get { return VERSION_1; }
        }

        protected override DatFileTypes FileType
        {
            get { return DatFileTypes.EVENTLOG; }
        }

        public EventLogEntriesDat(string fileName, string path, bool create)
            : base(fileName, path, create)
        {
            // The base constructor has already deleted any old file. Marking the object dirty
            // makes the first Save write the file even if Log and Entries are never set.
            if (create)
            {
                this.isDirty = true;
            }
        }

        public EventLogEntriesDat(FileInfo fi)
            : base(fi)
        {
        }

        protected override void SerializeIn(BinaryReader br)
        {
            lock (synchObject)
            {
                base.SerializeIn(br);

                this.Log = br.ReadString();
                int count = br.ReadInt32();

                // A negative count from a damaged file makes the array allocation throw, which
                // Load logs.
                this.Entries = new CBEventLogEntry[count];

                for (int i = 0; i < count; i++)
                {
                    Entries[i] = new CBEventLogEntry(Log, br);
                }
            }
        }

        protected override void SerializeOut(BinaryWriter bw)
        {
            lock (synchObject)
            {
                base.SerializeOut(bw);

                // Unset Log and Entries are written as empty.
                bw.WriteString(Log);
                bw.Write(Entries == null ? 0 : Entries.Length);

                foreach (var entry in Entries ?? new CBEventLogEntry[0])
                {
                    entry.SerializeOut(bw);
                }
            }
        }
    }
}
