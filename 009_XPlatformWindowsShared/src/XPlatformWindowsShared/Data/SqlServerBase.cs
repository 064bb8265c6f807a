/*
 * Wraps one SqlConnection and at most one open SqlTransaction for a SQL Server database. The
 * constructor builds the connection string once; Open or OpenRoot creates the connection, and each
 * command goes through CreateCommand, which checks the cancellation token, opens the connection if
 * it is not open and enlists the command in the current transaction. So callers may run commands
 * without calling Open first, and BeginTransaction, the commands, then CommitTransaction or
 * Rollback must all run on this same instance. Schema checks pass their names as @p0, @p1
 * parameters through CountOf, while the Format helpers build literals for SQL text the callers
 * assemble themselves.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Data.SqlClient;
using System.Threading;

namespace XPlatformWindowsShared.Data
{
    /// <summary>
    /// A connection to a SQL Server database; timeouts are in seconds.
    /// </summary>
    public class SqlServerBase : IDisposable
    {
        /// <summary>
        /// Null until Open or OpenRoot runs; IsOpen reads its State, so a connection that is not
        /// open is replaced by a new one on the next Open.
        /// </summary>
        protected SqlConnection connection;
        /// <summary>
        /// Checked at the start of every command, and passed to Task.Run and to the bulk copy; once
        /// it is cancelled, each further command throws OperationCanceledException before it
        /// reaches the server.
        /// </summary>
        protected readonly CancellationToken cancellationToken;

        public SqlServerBase(string host, string database, bool integratedSecurity, string userName, string password, int connectionTimeout, int commandTimeout, bool encrypt, bool unicode, int maxPoolSize, CancellationToken cancellationToken, string applicationName = null)
        {
            Host = host;
            Database = database;
            CommandTimeout = commandTimeout;
            Unicode = unicode;
            this.cancellationToken = cancellationToken;
            // A MaxPoolSize of zero or less falls back to 100 connections.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = host,
                InitialCatalog = database,
                IntegratedSecurity = integratedSecurity,
                ConnectTimeout = connectionTimeout,
                Encrypt = encrypt,
                MaxPoolSize = maxPoolSize > 0 ? maxPoolSize : 100,
            };
            // With SQL sign-in, a null user name or password is sent as an empty string.
            if (!integratedSecurity)
            {
                builder.UserID = userName ?? string.Empty;
                builder.Password = password ?? string.Empty;
            }
            // With no application name given, the driver's default name is kept.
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
                // A new connection is opened against the database named in the constructor.
                connection = new SqlConnection(ConnectionString);
                connection.Open();
            }
        }

        public void Close()
        {
            connection?.Close();
        }

        /// <summary>
        /// Runs the command (opening the connection first, in the open transaction) and returns the rows
        /// it affected.
        /// </summary>
        public int ExecuteNonQuery(string commandText)
        {
            // CreateCommand opens the connection and attaches the open transaction, if there is
            // one, before the command runs.
            using (var command = CreateCommand(commandText))
            {
                return command.ExecuteNonQuery();
            }
        }


        #region Commands

        protected SqlTransaction transaction;

        /// <summary>
        /// A transaction is open (BeginTransaction, until CommitTransaction or Rollback).
        /// </summary>
        public bool IsTransacted => transaction != null;

        public void BeginTransaction()
        {
            Open();
            // The transaction is kept in the field so that CreateCommand and BulkInsert enlist
            // every later command in it.
            transaction = connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            // If Commit throws, the next two lines do not run and the transaction stays set, so
            // the caller can still call Rollback.
            transaction?.Commit();
            transaction?.Dispose();
            transaction = null;
        }

        public void Rollback()
        {
            try
            {
                transaction?.Rollback();
            }
            finally
            {
                // This runs even when Rollback throws, so IsTransacted is false afterwards in
                // every case.
                transaction?.Dispose();
                transaction = null;
            }
        }

        /// <summary>
        /// A command on the open connection (opened here when it is not), in the open transaction.
        /// </summary>
        protected SqlCommand CreateCommand(string sql)
        {
            // The token is checked before opening, so a cancelled run does not connect at all.
            cancellationToken.ThrowIfCancellationRequested();
            Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = CommandTimeout;
            // This is null when no transaction is open; while one is pending, SqlClient refuses
            // commands on the connection that lack it.
            command.Transaction = transaction;
            return command;
        }

        public void Execute(string sql)
        {
            ExecuteNonQuery(sql);
        }

        public DataTable ExecuteQuery(string sql)
        {
            using (var command = CreateCommand(sql))
            using (var reader = command.ExecuteReader())
            {
                var dt = new DataTable();
                dt.Load(reader);
                return dt;
            }
        }

        public Task<DataTable> ExecuteQueryAsync(string sql)
        {
            // The token only stops the task if it is already cancelled before the task starts; a
            // running query sees cancellation only at CreateCommand's check.
            return Task.Run(() => ExecuteQuery(sql), cancellationToken);
        }

        /// <summary>
        /// The first column of the first row as an int (a count, or the id an insert ends with);
        /// 0 when there is none.
        /// </summary>
        public int ExecuteQueryIdentity(string sql)
        {
            using (var command = CreateCommand(sql))
            {
                object value = command.ExecuteScalar();
                // ExecuteScalar gives null when there are no rows and DBNull for a NULL value;
                // both give 0. For example, "select count(*) ..." over 3 rows gives 3.
                return value == null || value is DBNull ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
        }

        public Task<int> ExecuteQueryIdentityAsync(string sql)
        {
            return Task.Run(() => ExecuteQueryIdentity(sql), cancellationToken);
        }

        /// <summary>
        /// A reader over the rows; the caller disposes it before the connection is closed.
        /// </summary>
        public DbDataReader ExecuteReader(string sql)
        {
            return CreateCommand(sql).ExecuteReader();
        }

        private int CountOf(string sql, params string[] values)
        {
            using (var command = CreateCommand(sql))
            {
                // Values bind in order, so values[0] is @p0 and values[1] is @p1, matching the
                // names in the callers' SQL.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                object value = command.ExecuteScalar();
                return value == null || value is DBNull ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
        }

        #endregion

        #region Server

        /// <summary>
        /// Opens a connection to the server itself (its master database), for creating or finding
        /// the database.
        /// </summary>
        public void OpenRoot()
        {
            if (!IsOpen)
            {
                // Same server, credentials and settings, with the catalog switched to master. If a
                // connection is already open, nothing changes, so a caller must Close it first to
                // switch databases.
                var builder = new SqlConnectionStringBuilder(ConnectionString) { InitialCatalog = "master" };
                connection = new SqlConnection(builder.ConnectionString);
                connection.Open();
            }
        }

        public bool DatabaseExists(string database)
        {
            return CountOf("select count(*) from sys.databases where name = @p0", database) > 0;
        }

        /// <summary>
        /// Creates the database. reportsEnabled marks a database that reports read (Primary,
        /// Archive): it gets snapshot isolation, so reports read without blocking the writers.
        /// </summary>
        public void CreateDatabase(string database, bool reportsEnabled = false)
        {
            // Closing brackets are doubled, so a database named a]b becomes [a]]b].
            Execute("create database [" + database.Replace("]", "]]") + "]");
            if (reportsEnabled)
            {
                // Snapshot isolation is set in a second statement, after the database exists.
                Execute("alter database [" + database.Replace("]", "]]") + "] set allow_snapshot_isolation on");
            }
        }

        /// <summary>
        /// Writes the rows of the table into the database table of the same name (the DataTable's
        /// TableName), column by column name.
        /// </summary>
        public async Task BulkInsert(DataTable table)
        {
            Open();
            // The copy runs in the open transaction, or in none when the field is null.
            using (var bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, transaction))
            {
                bulkCopy.DestinationTableName = table.TableName;
                bulkCopy.BulkCopyTimeout = CommandTimeout;
                foreach (DataColumn column in table.Columns)
                {
                    // Columns map by name, so the DataTable's column order need not match the
                    // table's, but each of its columns must exist in the destination.
                    bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                }
                await bulkCopy.WriteToServerAsync(table, cancellationToken);
            }
        }

        #endregion

        #region Schema

        public bool TableExists(string table)
        {
            // INFORMATION_SCHEMA.TABLES also lists views, and the name is matched in any schema.
            return CountOf("select count(*) from INFORMATION_SCHEMA.TABLES where TABLE_NAME = @p0", table) > 0;
        }

        public bool ColumnExists(string table, string column)
        {
            return CountOf("select count(*) from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = @p0 and COLUMN_NAME = @p1", table, column) > 0;
        }

        public bool IndexExists(string table, string index)
        {
            // object_id gives NULL for an unknown table name, so the count is 0.
            return CountOf("select count(*) from sys.indexes where object_id = object_id(@p0) and name = @p1", table, index) > 0;
        }

        public void CreateIndex(string index, string table, string column)
        {
            Execute("create index [" + index + "] on [" + table + "] ([" + column + "])");
        }

        public void DropIndex(string table, string index)
        {
            Execute("drop index [" + index + "] on [" + table + "]");
        }

        public void DropTable(string table)
        {
            // object_id with N'U' matches only user tables, so a missing table or another kind of
            // object is not dropped and no error is raised.
            Execute("if object_id(N'" + table.Replace("'", "''") + "', N'U') is not null drop table [" + table + "]");
        }

        public int GetRecordCount(string table)
        {
            return ExecuteQueryIdentity("select count(*) from [" + table + "]");
        }

        /// <summary>
        /// Bytes the table takes: [data, indexes].
        /// </summary>
        public ulong[] GetTableSize(string table)
        {
            var sizes = new ulong[2];
            // Pages are 8192 bytes. Index ids 0 (heap) and 1 (clustered) hold the data, and ids 2
            // and up hold the other indexes; for example, 10 used pages in the clustered index
            // give 81920 bytes of data.
            using (var command = CreateCommand("select sum(case when i.index_id < 2 then a.used_pages else 0 end) * 8192, sum(case when i.index_id >= 2 then a.used_pages else 0 end) * 8192 from sys.indexes i join sys.partitions p on p.object_id = i.object_id and p.index_id = i.index_id join sys.allocation_units a on a.container_id = p.partition_id where i.object_id = object_id(@p0)"))
            {
                command.Parameters.AddWithValue("@p0", table);
                using (var reader = command.ExecuteReader())
                {
                    // For an unknown table both sums are NULL, so both sizes stay 0.
                    if (reader.Read())
                    {
                        sizes[0] = reader.IsDBNull(0) ? 0 : Convert.ToUInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
                        sizes[1] = reader.IsDBNull(1) ? 0 : Convert.ToUInt64(reader.GetValue(1), CultureInfo.InvariantCulture);
                    }
                }
            }
            return sizes;
        }

        #endregion

        #region Formatting

        /// <summary>
        /// The text escaped for use inside quotes in SQL.
        /// </summary>
        public string EscapeString(string value)
        {
            // Null stays null here, whereas FormatString gives the SQL keyword null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// A table name built from host and log names: characters other than letters, digits and
        /// '_' become '_'.
        /// </summary>
        public string EscapeTableName(string name)
        {
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
                sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            return sb.ToString();
        }

        /// <summary>
        /// A SQL text literal, cut to maxLength characters, or null.
        /// </summary>
        public string FormatString(string value, int maxLength = int.MaxValue)
        {
            if (value == null)
                return "null";
            // For example, "abcdef" with a maxLength of 4 becomes 'abcd'; the cut is made before
            // the quotes are doubled, so the literal can be longer than maxLength.
            if (value.Length > maxLength)
                value = value.Substring(0, maxLength);
            // The N prefix makes the literal nvarchar, so characters outside the server's code
            // page survive in Unicode columns.
            return (Unicode ? "N'" : "'") + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// A date literal (datetime2 columns).
        /// </summary>
        public static string Format(DateTime value)
        {
            // Seven fraction digits keep the full precision of datetime2(7); the value's Kind is
            // not written.
            return "'" + value.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "'";
        }

        public static string FormatDate(DateTime value)
        {
            return Format(value);
        }

        public string Format(DateTime? value)
        {
            return value == null ? "null" : Format(value.Value);
        }

        public string Format(TimeSpan? value)
        {
            // A TimeSpan is stored as a plain integer count of ticks.
            return value == null ? "null" : value.Value.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        public string Format(byte? value)
        {
            return value == null ? "null" : value.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A binary literal of at most maxLength bytes (0x...), or null.
        /// </summary>
        public string ByteArrayAsSqlString(byte[] value, int maxLength)
        {
            if (value != null && value.Length > maxLength)
            {
                var cut = new byte[maxLength];
                // For example, a 5-byte array with a maxLength of 3 keeps its first 3 bytes.
                Array.Copy(value, cut, maxLength);
                value = cut;
            }
            return ByteArrayAsSqlString(value);
        }

        public static string GetString(DataRow dr, int index)
        {
            return DBBase.GetString(dr, index);
        }

        public static ulong GetUInt64(DataRow dr, int index)
        {
            return DBBase.GetUInt64(dr, index);
        }

        /// <summary>
        /// A binary literal (0x...), or null.
        /// </summary>
        public string ByteArrayAsSqlString(byte[] value)
        {
            if (value == null)
                return "null";
            // An empty array gives 0x, which is an empty binary value rather than NULL.
            if (value.Length == 0)
                return "0x";
            var sb = new StringBuilder("0x", 2 + value.Length * 2);
            foreach (byte b in value)
                sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        #endregion

        public void Dispose()
        {
            // The transaction is disposed before its connection; disposing an uncommitted
            // transaction rolls it back.
            transaction?.Dispose();
            transaction = null;
            connection?.Dispose();
            connection = null;
        }
    }
}
