using System;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManager
{
    /// <summary>What the console asks of MainViewModel that needs the Windows library's types.</summary>
    public static class MainViewModelExtensions
    {
        /// <summary>Shows an event log file; its viewer is not built yet (issue 16), so this throws.</summary>
        public static void ViewLocalEventLogFile(this MainViewModel mainVM, LocalEventLogEntryDayCollectionDetailViewModel vm)
        {
            throw new NotSupportedException(ServerManagerLibrary.Resources.NOT_BUILT_YET.AppendKvp(ServerManagerLibrary.Resources.NAME, nameof(ViewLocalEventLogFile)));
        }
    }
}
