using ServerManagerLibrary;
using System;

namespace ServerManagerWindowsLibrary.LogRepository
{
    /// <summary>
    /// Represents the common operations of log types that operate on entries with DateTime properties
    /// </summary>
    public interface IBaseRepositoryLog : IDisposable
    {
        /// <summary>
        /// Every IRepositoryLog&lt;T&gt; inherits these members, so a change here reaches every log
        /// repository type.
        /// </summary>
        DateTime GetOldestDateTime();

        string Database { get; }

        BaseDataProviderModel BaseDataProviderModel { get; }

        int Truncate(FilterModel filterCfg, DateTime minD);

        string LogName { get; }
    }
}
