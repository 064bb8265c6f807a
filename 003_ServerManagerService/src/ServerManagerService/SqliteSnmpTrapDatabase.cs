/*
 * SNMP trap entries for one host are stored in a SQLite table named from the host and the fixed
 * log name "SNMP Traps". A session runs StartSession and then calls WriteToSession repeatedly. The
 * Append overloads skip the session: they register the host in the index, and when an insert fails
 * with a missing table or missing column error they create the table and retry. Entries read back
 * are built with the trap server's shared model, and no custom columns are written or read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using XPlatformWindowsShared.Data;
using ServerManagerService.LogRepository.Sqlite;
using XPlatformShared;

namespace ServerManagerService
{
    public class SqliteSnmpTrapDatabase : BaseSqliteLogDatabase<SnmpTrapEntry>, IRepositorySnmpTrap
    {
        /// <summary>
        /// The index row is keyed by host alone, since each host has a single trap log.
        /// </summary>
        protected override string DeleteIndexSql => string.Format(SqliteResources.DELETE_SNMP_TRAP_INDEX, db.EscapeString(Host));

        protected override string QueryEntriesRangeSql => SqliteResources.QUERY_ENTRIES_RANGE;

        protected override string QueryEntriesDateRangeSql => SqliteResources.QUERY_ENTRIES_DATE_RANGE;

        protected override string QueryGetStartPositionSql => SqliteResources.QUERY_START_POSITION;

        public SqliteSnmpTrapDatabase(string host, SqliteDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(model, logger, cancellationToken)
        {
            Initialize(host);
        }

        public SqliteSnmpTrapDatabase(string host, SqliteDataProviderModel model, string auxilary, IBaseLogger logger, CancellationToken cancellationToken) : base(model, auxilary, logger, cancellationToken)
        {
            Initialize(host);
        }

        void Initialize(string host)
        {
            Host = host;
            LogName = "SNMP Traps";
            // For example, host "router1" gives the escaped form of "router1_SNMP Traps".
            table = db.EscapeTableName($"{Host}_{LogName}");
        }

        public string RepositoryHost => $"{model.Parent.Id}\\{Host}";
        public string FullName => $"{Host}\\{LogName}";

        public void StartSession()
        {
            Open();
            this.AddHostToIndex();
            this.CreateTable();
            db.BeginTransaction();
        }

        public void WriteToSession(SnmpTrapEntry e)
        {
            // The entry's own host is escaped separately from the table name. TrapOid and Oid are
            // limited to 256 in length and Value to 1000000000, and DataType is stored as its
            // integer value.
            string sql = string.Format(SqliteResources.INSERT_SNMP_TRAP_ENTRY, table, db.EscapeString(e.Host), db.FormatString(e.TrapOid, 256), db.FormatString(e.Oid, 256), (int)e.DataType, db.FormatString(e.Value, 1000000000), SqliteBase.Format(e.DateTime));
            e.Id = db.ExecuteQueryIdentity(sql);
        }

        /// <summary>
        /// Returns true index value was affected.
        /// </summary>
        public bool Append(SnmpTrapEntry e)
        {
            // True only when this call inserted the host's index row, meaning the host was not
            // indexed before.
            bool result = this.AddHostToIndex();
            try
            {
                WriteToSession(e);
            }
            catch (SQLiteException ex)
            {
                int code = ex.GetNumber();
                if (code == SQLiteExceptionExtensions.NO_SUCH_TABLE || code == SQLiteExceptionExtensions.NO_SUCH_COLUMN)
                {
                    // CreateTable does nothing when the table already exists, so after a
                    // missing-column error the same insert is simply retried once. A second
                    // failure propagates.
                    this.CreateTable();
                    WriteToSession(e);
                }
                else
                {
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the same flag as the single-entry overload. An empty list writes nothing but can
        /// still add the index row.
        /// </summary>
        public bool Append(List<SnmpTrapEntry> entries)
        {
            bool result = this.AddHostToIndex();
            int written = 0;
            try
            {
                foreach(var e in entries)
                {
                    WriteToSession(e);
                    // For example, with five entries and a failure on the third, written is 2, so
                    // the retry writes indexes 2 to 4.
                    written++;
                }
            }
            catch (SQLiteException ex)
            {
                int code = ex.GetNumber();
                if (code == SQLiteExceptionExtensions.NO_SUCH_TABLE || code == SQLiteExceptionExtensions.NO_SUCH_COLUMN)
                {
                    // On retry writing resumes at the entry that failed, so entries written
                    // before the failure are not written again.
                    this.CreateTable();
                    for (int i = written; i < entries.Count; i++)
                    {
                        WriteToSession(entries[i]);
                    }
                }
                else
                {
                    throw;
                }
            }
            return result;
        }

        protected override SnmpTrapEntry CreateInstance(DbDataReader dr)
        {
            if (auxiliary is null)
            {
                // Both overloads build the entry with the SNMP trap server singleton's model, with
                // or without the auxiliary value.
                return new SnmpTrapEntry(dr, SnmpTrapServerObject.Instance.Model);
            }
            else
            {
                return new SnmpTrapEntry(auxiliary, dr, SnmpTrapServerObject.Instance.Model);
            }
        }

        protected override SnmpTrapEntry CreateInstance(DataRow dr)
        {
            if (auxiliary is null)
            {
                return new SnmpTrapEntry(dr, SnmpTrapServerObject.Instance.Model);
            }
            else
            {
                return new SnmpTrapEntry(auxiliary, dr, SnmpTrapServerObject.Instance.Model);
            }
        }

        /// <summary>
        /// Returns true when the index row was missing and was inserted here, and false when it
        /// already existed.
        /// </summary>
        bool AddHostToIndex()
        {
            string sql = string.Format(SqliteResources.QUERY_SNMP_TRAP_INDEX_EXISTS, db.EscapeString(Host));
            int count = db.ExecuteQueryIdentity(sql);
            if (count == 0)
            {
                sql = string.Format(SqliteResources.INSERT_SNMP_TRAP_INDEX, db.EscapeString(Host));
                db.Execute(sql);
            }
            return count == 0;
        }

        /// <summary>
        /// Creates the table and its date index only when the table is missing. The index name is a
        /// fresh GUID in "N" form.
        /// </summary>
        void CreateTable()
        {
            if (!db.TableExists(table))
            {
                string sql = string.Format(SqliteResources.CREATE_TABLE_SNMP_TRAPS, table);
                db.Execute(sql);

                string indexName = Guid.NewGuid().ToString("N");
                sql = string.Format(SqliteResources.CREATE_INDEX_DATE, table, indexName);
                db.Execute(sql);
            }
        }
    }
}
