using System;
using ServerManagerLibrary;

namespace ServerManagerLibrary
{
    /// <summary>
    /// An event log file opened in the console (.evt or .evtx): the reader of the file and the
    /// viewer options chosen for it. The viewer that shows its entries by day is not built yet
    /// (issue 16).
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
    }
}
