using System;
using System.Data.SQLite;

namespace ServerManagerService.LogRepository.Sqlite
{
    /// <summary>
    /// The error numbers the SQLite log databases test for. SQLite reports a missing table and a
    /// missing column both as SQLITE_ERROR (1) and tells them apart only by the message, so they get
    /// numbers of their own: 32513 no such table, 32514 no such column.
    /// </summary>
    public static class SQLiteExceptionExtensions
    {
        public const int NO_SUCH_TABLE = 32513;
        public const int NO_SUCH_COLUMN = 32514;

        public static int GetNumber(this SQLiteException ex)
        {
            string message = ex.Message ?? string.Empty;
            if (message.IndexOf("no such table", StringComparison.OrdinalIgnoreCase) >= 0)
                return NO_SUCH_TABLE;
            if (message.IndexOf("no such column", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("has no column named", StringComparison.OrdinalIgnoreCase) >= 0)
                return NO_SUCH_COLUMN;
            return ex.ErrorCode;
        }
    }
}
