using System;
using System.Data.SqlClient;
using System.Threading;

namespace XPlatformWindowsShared.Data
{
    /// <summary>
    /// A connection to a SQL Server database; timeouts are in seconds.
    /// </summary>
    public class SqlServerBase : IDisposable
    {
        protected SqlConnection connection;
        protected readonly CancellationToken cancellationToken;

        public SqlServerBase(string host, string database, bool integratedSecurity, string userName, string password, int connectionTimeout, int commandTimeout, bool encrypt, bool unicode, int maxPoolSize, CancellationToken cancellationToken, string applicationName = null)
        {
            Host = host;
            Database = database;
            CommandTimeout = commandTimeout;
            Unicode = unicode;
            this.cancellationToken = cancellationToken;
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = host,
                InitialCatalog = database,
                IntegratedSecurity = integratedSecurity,
                ConnectTimeout = connectionTimeout,
                Encrypt = encrypt,
                MaxPoolSize = maxPoolSize > 0 ? maxPoolSize : 100,
            };
            if (!integratedSecurity)
            {
                builder.UserID = userName ?? string.Empty;
                builder.Password = password ?? string.Empty;
            }
            if (!string.IsNullOrEmpty(applicationName))
            {
                builder.ApplicationName = applicationName;
            }
            ConnectionString = builder.ConnectionString;
        }

        public string Host { get; }
        public string Database { get; }
        public int CommandTimeout { get; }
        /// <summary>
        /// Text columns are nvarchar rather than varchar.
        /// </summary>
        public bool Unicode { get; }
        protected string ConnectionString { get; }

        public bool IsOpen => connection != null && connection.State == System.Data.ConnectionState.Open;

        public void Open()
        {
            if (!IsOpen)
            {
                connection = new SqlConnection(ConnectionString);
                connection.Open();
            }
        }

        public void Close()
        {
            connection?.Close();
        }

        /// <summary>
        /// Runs the command (opening the connection first) and returns the rows it affected.
        /// </summary>
        public int ExecuteNonQuery(string commandText)
        {
            Open();
            using (var command = new SqlCommand(commandText, connection) { CommandTimeout = CommandTimeout })
            {
                return command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            connection?.Dispose();
            connection = null;
        }
    }
}
