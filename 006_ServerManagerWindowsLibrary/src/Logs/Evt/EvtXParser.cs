using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;

namespace ServerManagerWindowsLibrary.Logs.Evt
{
    /// <summary>
    /// Reads an exported event log file (.evtx) through Windows' event log reader; where there is
    /// none (Mono), opening the file fails.
    /// </summary>
    public class EvtXParser : IDisposable
    {
        private readonly EventLogReader reader;

        public EvtXParser(string fileName)
        {
            FileName = fileName;
            reader = new EventLogReader(fileName, PathType.FilePath);
        }

        public EvtXParser(FileInfo fileInfo) : this(fileInfo.FullName) { }

        public string FileName { get; }

        /// <summary>The computer of the first record; null for an empty file.</summary>
        public string GetFirstHost()
        {
            reader.Seek(SeekOrigin.Begin, 0);
            using (var record = reader.ReadEvent())
                return record?.MachineName;
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
