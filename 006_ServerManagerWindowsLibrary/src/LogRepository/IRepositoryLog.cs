using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using XPlatformShared.Data;

namespace ServerManagerWindowsLibrary.LogRepository
{
    /// <summary>
    /// T must derive from BaseEntry. BaseEntry is also the parameter type of SetNotes, so SetNotes
    /// takes entries of any log type.
    /// </summary>
    public interface IRepositoryLog<T> : IBaseRepositoryLog where T: BaseEntry
    {
        string Host { get; }

        /// <summary>
        /// Opens the connection
        /// </summary>
        void Open();

        /// <summary>
        /// Opens the connection to the oldest and latest log dates
        /// </summary>
        void Open(DateTime oldestDT, DateTime latestDT);

        /// <summary>
        /// Closes the connection
        /// </summary>
        void Close();

        /// <summary>
        /// Updates the specified log entry with notes
        /// </summary>
        void SetNotes(BaseEntry e);

        /// <summary>
        /// Set the flag on the specified entry ids
        /// </summary>
        /// <param name="ids">an array of ids</param>
        void SetFlag(int[] ids, FlagTypes flag);

        /// <summary>
        /// Gets the log connection information.  This differes depending on the log type
        /// </summary>
        string GetConnectionInformation();

        string FullName { get; }

        /// <summary>
        /// Delete the entire log file
        /// </summary>
        void Delete();

        /// <summary>
        /// There are two kinds of session, each with its own start and commit call. CloseSession is
        /// the only closing call, and both kinds share it.
        /// </summary>
        void StartSession();

        void CommitSession();

        /// <summary>
        /// An archive session takes the same oldest and latest date window as Open(DateTime,
        /// DateTime).
        /// </summary>
        void StartArchiveSession(DateTime oldestDT, DateTime latestDT);

        void CommitArchiveSession();

        void CloseSession();

        T GetNext();

        T GetLastEntry();

        /// <summary>
        /// Get the number of log entries in the repository.
        /// </summary>
        int GetEntryCount();

        /// <summary>
        /// Return the count for log entries from yesterday
        /// </summary>
        int GetCountYesterday();


        /// <summary>
        /// Writes a log entry to a repository.  The repository must be open before
        /// calling this method.
        /// </summary>
        /// <param name="e">the log entry</param>
        void WriteToSession(T e);

        ListModel<ColumnModel> ColumnModels { get; set; }

        /// <summary>
        /// The executor is typed to T, so a filter runs against this repository's own entry type.
        /// </summary>
        FilterExecuter<T> CreateFilterExecutor(FilterModel filterModel);

        /// <summary>
        /// Get a range of entries excluding the latest date time
        /// </summary>
        List<T> GetRange(DateTime latestDT, int maxCount, out int startPosition, out int totalCount);

        /// <summary>
        /// Get a range of entries based on sql server row positions
        /// </summary>
        List<T> GetRange(int startPosition, int maxCount, out int totalCount);

        TableMetaDataModel GetSummary();
    }
}
