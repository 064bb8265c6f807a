using System;
using System.Threading;
using MySql.Data.MySqlClient;

namespace XPlatformWindowsShared.Data
{
    /// <summary>
    /// A connection to a MySQL (or MariaDB) database, built from host, database and account;
    /// timeouts are in seconds.
    /// </summary>
    public class MySqlBase : IDisposable
    {
        protected MySqlConnection connection;
        protected readonly CancellationToken cancellationToken;

        public MySqlBase(string host, string database, string userName, string password, int connectionTimeout, int commandTimeout, CancellationToken cancellationToken)
        {
            Host = host;
            Database = database;
            CommandTimeout = commandTimeout;
            this.cancellationToken = cancellationToken;
            var builder = new MySqlConnectionStringBuilder
            {
                Server = host,
                Database = database,
                UserID = userName,
                Password = password,
                ConnectionTimeout = (uint)Math.Max(0, connectionTimeout),
                DefaultCommandTimeout = (uint)Math.Max(0, commandTimeout),
            };
            ConnectionString = builder.ConnectionString;
        }

        public string Host { get; }
        public string Database { get; }
        public int CommandTimeout { get; }
        protected string ConnectionString { get; }

        public bool IsOpen => connection != null && connection.State == System.Data.ConnectionState.Open;

        public void Open()
        {
            if (!IsOpen)
            {
                connection = new MySqlConnection(ConnectionString);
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
