using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;

namespace XPlatformWindowsShared.Data
{
    /// <summary>
    /// A connection to a SQLite database file; Host is this machine and Database the file's name.
    /// </summary>
    public class SqliteBase : IDisposable
    {
        protected SQLiteConnection connection;
        protected readonly CancellationToken cancellationToken;

        public SqliteBase(string path, int connectionTimeout, int commandTimeout, CancellationToken cancellationToken)
        {
            Path = path;
            Host = XPlatformShared.NetworkUtil.LocalHostName;
            Database = System.IO.Path.GetFileName(path);
            CommandTimeout = commandTimeout;
            this.cancellationToken = cancellationToken;
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = path,
                DefaultTimeout = commandTimeout,
            };
            ConnectionString = builder.ConnectionString;
        }

        public string Path { get; }
        public string Host { get; }
        public string Database { get; }
        public int CommandTimeout { get; }
        protected string ConnectionString { get; }

        public bool IsOpen => connection != null && connection.State == System.Data.ConnectionState.Open;

        /// <summary>
        /// Opens the file, creating it and its folder when missing.
        /// </summary>
        public void Open()
        {
            if (!IsOpen)
            {
                var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path));
                Directory.CreateDirectory(directory);
                connection = new SQLiteConnection(ConnectionString);
                connection.Open();
            }
        }

        public void Close()
        {
            connection?.Close();
        }

        public void Dispose()
        {
            connection?.Dispose();
            connection = null;
        }
    }
}
