using System;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManager
{
    /// <summary>What the console asks of MainViewModel that needs the Windows library's types.</summary>
    public static class MainViewModelExtensions
    {
        /// <summary>Shows an event log file: its entries, read now, in its document.</summary>
        public static void ViewLocalEventLogFile(this MainViewModel mainVM, LocalEventLogEntryDayCollectionDetailViewModel vm)
        {
            mainVM.ViewDetail(vm.CreateDocViewModel(), true);
        }
    }
}
