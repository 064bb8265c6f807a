/*
 * Wraps one MySqlConnection and at most one transaction. The constructor only builds the
 * connection string; CreateCommand checks the cancellation token, opens the connection if needed,
 * and attaches the command timeout and the current transaction. Every query helper goes through
 * CreateCommand, so each statement runs inside the open transaction when there is one. Schema
 * checks query information_schema with bound parameters against the current database, while the
 * formatting methods build literals for statements assembled as text. OpenRoot connects without a
 * database so DatabaseExists and CreateDatabase can run before the database exists.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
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
        /// <summary>
        /// Null until Open or OpenRoot; Open replaces it whenever it is not in the open state.
        /// </summary>
        protected MySqlConnection connection;
        /// <summary>
        /// Checked before each command and passed to Task.Run by the async helpers; it does not
        /// stop a command that is already running.
        /// </summary>
        protected readonly CancellationToken cancellationToken;

        public MySqlBase(string host, string database, string userName, string password, int connectionTimeout, int commandTimeout, CancellationToken cancellationToken)
        {
            Host = host;
            Database = database;
            CommandTimeout = commandTimeout;
            this.cancellationToken = cancellationToken;
            // Negative timeouts become 0 before the cast to uint. For example, -5 gives 0 rather
            // than wrapping to 4294967291.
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

        /// <summary>
        /// A connection that was closed or broke counts as not open, so the next Open creates a new
        /// one.
        /// </summary>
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


        #region Commands

        protected MySqlTransaction transaction;

        /// <summary>
        /// A transaction is open (BeginTransaction, until CommitTransaction or Rollback).
        /// </summary>
        public bool IsTransacted => transaction != null;

        public void BeginTransaction()
        {
            // Opens first, because a transaction can only begin on an open connection.
            Open();
            transaction = connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            // With no transaction, all three steps do nothing.
            transaction?.Commit();
            transaction?.Dispose();
            transaction = null;
        }

        public void Rollback()
        {
            try
            {
                // The finally block clears the transaction even if Rollback throws, so
                // IsTransacted is false afterwards.
                transaction?.Rollback();
            }
            finally
            {
                transaction?.Dispose();
                transaction = null;
            }
        }

        /// <summary>
        /// A command on the open connection (opened here when it is not), in the open transaction.
        /// </summary>
        protected MySqlCommand CreateCommand(string sql)
        {
            // Checked before opening, so a cancelled token stops the call before any connection
            // work.
            cancellationToken.ThrowIfCancellationRequested();
            Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // In seconds, the same value the connection string sets as its default.
            command.CommandTimeout = CommandTimeout;
            // A null transaction means the command runs outside any transaction.
            command.Transaction = transaction;
            return command;
        }

        public void Execute(string sql)
        {
            ExecuteNonQuery(sql);
        }

        /// <summary>
        /// Runs the statements; the number of rows they changed.
        /// </summary>
        public int ExecuteNonQuery(string sql)
        {
            using (var command = CreateCommand(sql))
            {
                return command.ExecuteNonQuery();
            }
        }

        public DataTable ExecuteQuery(string sql)
        {
            using (var command = CreateCommand(sql))
            using (var reader = command.ExecuteReader())
            {
                var dt = new DataTable();
                // Load reads every row before the reader and command are disposed.
                dt.Load(reader);
                return dt;
            }
        }

        public Task<DataTable> ExecuteQueryAsync(string sql)
        {
            // Runs the synchronous query on the thread pool. The token only keeps the task from
            // starting if it is already cancelled, and CreateCommand checks it again.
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
                // ExecuteScalar gives null for no rows and DBNull for a NULL value; both return 0.
                // A value beyond int range makes Convert throw OverflowException.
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
            // The open reader keeps the connection busy until it is disposed; no other command can
            // run on the connection meanwhile.
            return CreateCommand(sql).ExecuteReader();
        }

        private int CountOf(string sql, params string[] values)
        {
            using (var command = CreateCommand(sql))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                object value = command.ExecuteScalar();
                return value == null || value is DBNull ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
        }

        #endregion

        #region Server

        /// <summary>
        /// Opens a connection to the server without a database, for creating or finding the
        /// database.
        /// </summary>
        public void OpenRoot()
        {
            if (!IsOpen)
            {
                // Copies the connection string with Database cleared. If a connection is already
                // open, nothing happens and that connection stays in use.
                var builder = new MySqlConnectionStringBuilder(ConnectionString) { Database = string.Empty };
                connection = new MySqlConnection(builder.ConnectionString);
                connection.Open();
            }
        }

        public bool DatabaseExists(string database)
        {
            // Reads information_schema, so it also works on the connection OpenRoot made.
            return CountOf("select count(*) from information_schema.schemata where schema_name = @p0", database) > 0;
        }

        public void CreateDatabase(string database)
        {
            // Backticks in the name are doubled so it stays one quoted identifier: a`b becomes
            // `a``b`.
            Execute("create database if not exists `" + database.Replace("`", "``") + "` character set utf8mb4");
        }

        #endregion

        #region Schema

        public bool TableExists(string table)
        {
            // database() is the connection's current database, so this and the other schema checks
            // only look there. After OpenRoot it is NULL and they find nothing.
            return CountOf("select count(*) from information_schema.tables where table_schema = database() and table_name = @p0", table) > 0;
        }

        public bool ColumnExists(string table, string column)
        {
            return CountOf("select count(*) from information_schema.columns where table_schema = database() and table_name = @p0 and column_name = @p1", table, column) > 0;
        }

        public bool IndexExists(string table, string index)
        {
            return CountOf("select count(*) from information_schema.statistics where table_schema = database() and table_name = @p0 and index_name = @p1", table, index) > 0;
        }

        public void CreateIndex(string index, string table, string column)
        {
            Execute("create index `" + index + "` on `" + table + "` (`" + column + "`)");
        }

        public void DropIndex(string table, string index)
        {
            Execute("drop index `" + index + "` on `" + table + "`");
        }

        public void DropTable(string table)
        {
            Execute("drop table if exists `" + table + "`");
        }

        public int GetRecordCount(string table)
        {
            // The count goes through ExecuteQueryIdentity, so it is read as an int.
            return ExecuteQueryIdentity("select count(*) from `" + table + "`");
        }

        /// <summary>
        /// Bytes the table takes: [data, indexes].
        /// </summary>
        public ulong[] GetTableSize(string table)
        {
            // Both stay 0 when the table is not found.
            var sizes = new ulong[2];
            using (var command = CreateCommand("select data_length, index_length from information_schema.tables where table_schema = database() and table_name = @p0"))
            {
                command.Parameters.AddWithValue("@p0", table);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // NULL sizes in information_schema read as 0.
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
            // Null in gives null out, whereas FormatString returns the text "null".
            return value == null ? null : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// A table name built from host and log names: characters other than letters, digits and
        /// '_' become '_'.
        /// </summary>
        public string EscapeTableName(string name)
        {
            // For example, "srv-1.App" gives "srv_1_App". IsLetterOrDigit also accepts non-ASCII
            // letters.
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
            // The value is cut before escaping, so maxLength counts characters of the value, not
            // of the finished literal.
            if (value.Length > maxLength)
                value = value.Substring(0, maxLength);
            return "'" + MySqlHelper.EscapeString(value) + "'";
        }

        /// <summary>
        /// A date literal (DATETIME(6) columns).
        /// </summary>
        public static string Format(DateTime value)
        {
            // Six fractional digits match DATETIME(6). The invariant culture keeps the separators
            // independent of locale, and the value is written as is, with no time zone conversion.
            return "'" + value.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'";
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
            // Written as a tick count of 100 ns: one second is 10000000.
            return value == null ? "null" : value.Value.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        public string Format(byte? value)
        {
            return value == null ? "null" : value.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A binary literal (0x...), or null.
        /// </summary>
        public string ByteArrayAsSqlString(byte[] value)
        {
            if (value == null)
                return "null";
            // An empty array gives x'', because "0x" with no digits would not be a valid literal.
            if (value.Length == 0)
                return "x''";
            // Each byte becomes two uppercase hex digits: { 0x0A, 0xFF } gives 0x0AFF.
            var sb = new StringBuilder("0x", 2 + value.Length * 2);
            foreach (byte b in value)
                sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        #endregion

        public void Dispose()
        {
            // The transaction is disposed before the connection, and both fields are cleared, so
            // IsOpen and IsTransacted are false afterwards.
            transaction?.Dispose();
            transaction = null;
            connection?.Dispose();
            connection = null;
        }
    }
}
