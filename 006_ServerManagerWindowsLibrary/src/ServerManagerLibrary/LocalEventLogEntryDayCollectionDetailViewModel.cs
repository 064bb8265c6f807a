using System;
using System.Collections.Generic;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;

namespace ServerManagerLibrary
{
    /// <summary>
    /// An event log file opened in the console (.evt or .evtx): the reader of the file and the
    /// viewer options chosen for it, from which its document is made.
    /// </summary>
    public class LocalEventLogEntryDayCollectionDetailViewModel : BaseViewModel
    {
        public LocalEventLogEntryDayCollectionDetailViewModel(IDisposable log, EventLogViewerOptionsViewModel optionsVM)
        {
            Log = log;
            OptionsVM = optionsVM;
        }

        public IDisposable Log { get; }

        public EventLogViewerOptionsViewModel OptionsVM { get; }

        /// <summary>Reads the file's entries front to back (EvtParser, EvtXParser) into the document that shows them (EvtxPropertiesDocView).</summary>
        public EvtxPropertiesDocViewModel CreateDocViewModel()
        {
            var log = (IRepositoryEventLog)Log;
            var entries = new List<CBEventLogEntry>();
            log.Open();
            for (var entry = log.GetNext(); entry != null; entry = log.GetNext())
                entries.Add(entry);
            return new EvtxPropertiesDocViewModel(log.FullName, entries, OptionsVM);
        }
    }
}
