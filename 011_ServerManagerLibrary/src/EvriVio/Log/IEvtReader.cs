using System;
using ServerManagerLibrary;

namespace EvriVio.Log
{
    /// <summary>
    /// Reads an event log file front to back: Open, then GetNext until it returns null.
    /// </summary>
    public interface IEvtReader : IDisposable
    {
        string FileName { get; }

        string LogName { get; }

        void Open();

        /// <summary>
        /// Opens for the entries from oldestDT to latestDT, both inclusive.
        /// </summary>
        void Open(DateTime oldestDT, DateTime latestDT);

        void Close();

        CBEventLogEntry GetNext();

        /// <summary>
        /// The computer name of the first entry, or null when the file holds none.
        /// </summary>
        string GetFirstHost();
    }
}
