using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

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
            transaction?.Dispose();
            transaction = null;
            connection?.Dispose();
            connection = null;
        }

        #region Commands

        protected SQLiteTransaction transaction;

        /// <summary>
        /// A transaction is open (BeginTransaction, until CommitTransaction or Rollback).
        /// </summary>
        public bool IsTransacted => transaction != null;

        public void BeginTransaction()
        {
            Open();
            transaction = connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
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
                transaction?.Dispose();
                transaction = null;
            }
        }

        /// <summary>
        /// A command on the open connection (opened here when it is not), in the open transaction.
        /// </summary>
        protected SQLiteCommand CreateCommand(string sql)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = CommandTimeout;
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
                dt.Load(reader);
                return dt;
            }
        }

        public Task<DataTable> ExecuteQueryAsync(string sql)
        {
            return Task.Run(() => ExecuteQuery(sql), cancellationToken);
        }

        /// <summary>
        /// The first column of the first row as an int (a count, or the id an insert ends with
        /// "select last_insert_rowid()"); 0 when there is none.
        /// </summary>
        public int ExecuteQueryIdentity(string sql)
        {
            using (var command = CreateCommand(sql))
            {
                object value = command.ExecuteScalar();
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

        #endregion

        #region Schema

        private bool Exists(string type, string name)
        {
            using (var command = CreateCommand("select count(*) from sqlite_master where type = @type and name = @name"))
            {
                command.Parameters.AddWithValue("@type", type);
                command.Parameters.AddWithValue("@name", name);
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }

        public bool TableExists(string table)
        {
            return Exists("table", table);
        }

        public bool IndexExists(string table, string index)
        {
            return Exists("index", index);
        }

        public bool ColumnExists(string table, string column)
        {
            foreach (DataRow dr in ExecuteQuery("pragma table_info([" + table + "])").Rows)
            {
                if (string.Equals((string)dr["name"], column, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public void CreateIndex(string index, string table, string column)
        {
            Execute("create index [" + index + "] on [" + table + "] ([" + column + "])");
        }

        public void DropIndex(string table, string index)
        {
            Execute("drop index if exists [" + index + "]");
        }

        public void DropTable(string table)
        {
            Execute("drop table if exists [" + table + "]");
        }

        public int GetRecordCount(string table)
        {
            return ExecuteQueryIdentity("select count(*) from [" + table + "]");
        }

        /// <summary>
        /// Bytes the table's pages and its indexes' pages take: [data, index]. Read from the
        /// dbstat table when the SQLite build has it; otherwise both are 0.
        /// </summary>
        public ulong[] GetTableSize(string table)
        {
            var sizes = new ulong[2];
            try
            {
                using (var command = CreateCommand("select name, sum(pgsize) from dbstat where name = @table or name in (select name from sqlite_master where type = 'index' and tbl_name = @table) group by name"))
                {
                    command.Parameters.AddWithValue("@table", table);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ulong size = Convert.ToUInt64(reader.GetValue(1), CultureInfo.InvariantCulture);
                            if (string.Equals(reader.GetString(0), table, StringComparison.OrdinalIgnoreCase))
                                sizes[0] += size;
                            else
                                sizes[1] += size;
                        }
                    }
                }
            }
            catch (SQLiteException)
            {
            }
            return sizes;
        }

        #endregion

        #region Formatting

        /// <summary>
        /// The text with its single quotes doubled, for use inside quotes in SQL.
        /// </summary>
        public string EscapeString(string value)
        {
            return value?.Replace("'", "''");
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
        /// A SQL text literal ('...', quotes doubled), cut to maxLength characters, or null.
        /// </summary>
        public string FormatString(string value, int maxLength = int.MaxValue)
        {
            if (value == null)
                return "null";
            if (value.Length > maxLength)
                value = value.Substring(0, maxLength);
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Dates are stored as ticks (INTEGER columns).
        /// </summary>
        public static string Format(DateTime value)
        {
            return value.Ticks.ToString(CultureInfo.InvariantCulture);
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
            return value == null ? "null" : value.Value.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        public string Format(byte? value)
        {
            return value == null ? "null" : value.Value.ToString(CultureInfo.InvariantCulture);
        }

        public static DateTime GetDateTime(DataRow dr, int index)
        {
            return DBBase.GetDateTime(dr, index);
        }

        #endregion
    }
}
