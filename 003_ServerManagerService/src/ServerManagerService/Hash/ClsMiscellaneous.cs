using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformWindowsShared.Data;

namespace ServerManagerService.Hash
{
    /// <summary>
    /// Hash chaining of log tables (the data providers' HashMode). Each row gets two columns:
    /// hash_f, the hash of the row's own values (all columns but id, flag, notes and the two hash
    /// columns), and hash_p, the hash of the previous hashed row's hash_f followed by this row's
    /// hash_f (of this row's hash_f alone for the first row). Changing a row breaks its hash_f;
    /// removing or inserting a row breaks the hash_p of the row after it.
    ///
    /// The SQL comes from the callers' resources: the last hashed row ({0} table), a row by id,
    /// the rows before and after an id ({0} table, {1} id), setting hash_p and hash_f ({0} table,
    /// {1} hash, {2} id), a column's existence and adding a hash column ({0} table, {1} column).
    /// </summary>
    public static class ClsMiscellaneous
    {
        public const string HASH_P = "hash_p";
        public const string HASH_F = "hash_f";

        private static readonly HashSet<string> notHashed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "id", "flag", "notes", HASH_P, HASH_F
        };

        #region Hash values

        /// <summary>
        /// The text the row's hash_f is computed over: name=value; for each hashed column, in
        /// column name order.
        /// </summary>
        public static string GetRowText(DataRow dr)
        {
            var sb = new StringBuilder();
            foreach (DataColumn column in dr.Table.Columns.Cast<DataColumn>().OrderBy(c => c.ColumnName, StringComparer.OrdinalIgnoreCase))
            {
                if (notHashed.Contains(column.ColumnName))
                    continue;
                sb.Append(column.ColumnName.ToLowerInvariant()).Append('=').Append(ToText(dr[column])).Append(';');
            }
            return sb.ToString();
        }

        private static string ToText(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return string.Empty;
                case DateTime dt:
                    return dt.Ticks.ToString(CultureInfo.InvariantCulture);
                case byte[] bytes:
                    return BitConverter.ToString(bytes).Replace("-", string.Empty);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static string GetHash(DataRow dr, string column)
        {
            if (dr == null || !dr.Table.Columns.Contains(column) || dr[column] is DBNull)
                return null;
            return Convert.ToString(dr[column], CultureInfo.InvariantCulture);
        }

        private static string ComputeRowHash(DataRow dr, int algorithm)
        {
            return ClsCryptography.ComputeHash(GetRowText(dr), algorithm);
        }

        private static string ComputeLinkHash(string previousHashF, string hashF, int algorithm)
        {
            return ClsCryptography.ComputeHash((previousHashF ?? string.Empty) + hashF, algorithm);
        }

        private static DataRow FirstRow(DataTable dt)
        {
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        #endregion

        #region Writing

        /// <summary>
        /// Whether a new row may extend the chain: yes when there is no hashed row yet, or when the
        /// last hashed row still matches its hash_f. counter counts the rows checked; algorithm
        /// becomes the one the last row was hashed with.
        /// </summary>
        public static bool VerifyLastRecordWithHash(DataRow lastRow, ListModel<ColumnModel> columnModels, ref int counter, ref int algorithm)
        {
            string hashF = GetHash(lastRow, HASH_F);
            if (hashF == null)
                return true;

            algorithm = ClsCryptography.GetAlgorithm(hashF);
            counter++;
            return string.Equals(ComputeRowHash(lastRow, algorithm), hashF, StringComparison.OrdinalIgnoreCase);
        }

        public static DataRow MySqlGetLastRowWithHashEvaluation(MySqlBase db, string queryLastRowWithHash, string table)
        {
            return FirstRow(db.ExecuteQuery(string.Format(queryLastRowWithHash, table)));
        }

        public static DataRow SqlServerGetLastRowWithHashEvaluation(SqlServerBase db, string queryLastRowWithHash, string table)
        {
            return FirstRow(db.ExecuteQuery(string.Format(queryLastRowWithHash, table)));
        }

        public static void MySqlWriteHash(MySqlBase db, string table, string queryEntryById, string updateHashP, string updateHashF, int id, DataRow lastRow, int counter, int algorithm, ListModel<ColumnModel> columnModels)
        {
            DataRow row = FirstRow(db.ExecuteQuery(string.Format(queryEntryById, table, id)));
            if (row == null)
                return;
            string hashF = ComputeRowHash(row, algorithm);
            string hashP = ComputeLinkHash(GetHash(lastRow, HASH_F), hashF, algorithm);
            db.Execute(string.Format(updateHashF, table, db.FormatString(hashF), id));
            db.Execute(string.Format(updateHashP, table, db.FormatString(hashP), id));
        }

        public static void SqlServerWriteHash(SqlServerBase db, string table, string queryEntryById, string updateHashP, string updateHashF, int id, DataRow lastRow, int counter, int algorithm, ListModel<ColumnModel> columnModels)
        {
            DataRow row = FirstRow(db.ExecuteQuery(string.Format(queryEntryById, table, id)));
            if (row == null)
                return;
            string hashF = ComputeRowHash(row, algorithm);
            string hashP = ComputeLinkHash(GetHash(lastRow, HASH_F), hashF, algorithm);
            db.Execute(string.Format(updateHashF, table, db.FormatString(hashF), id));
            db.Execute(string.Format(updateHashP, table, db.FormatString(hashP), id));
        }

        /// <summary>
        /// Adds the hash columns the table lacks.
        /// </summary>
        public static void MySqlVerifyExistenceHashColumns(MySqlBase db, string queryColumn, string alterTableAddColumnHash, string table, Action<Level, string, Dictionary<string, object>> log)
        {
            foreach (string column in new[] { HASH_P, HASH_F })
            {
                if (db.ExecuteQueryIdentity(string.Format(queryColumn, table, column)) == 0)
                {
                    log?.Invoke(Level.Info, Resources.DATABASE_CREATING_TABLE, new Dictionary<string, object> { { Resources.TABLE, table }, { Resources.NAME, column } });
                    db.Execute(string.Format(alterTableAddColumnHash, table, column));
                }
            }
        }

        public static void SqlServerVerifyExistenceHashColumns(SqlServerBase db, string alterTableAddColumnHash, string table, Action<Level, string, Dictionary<string, object>> log)
        {
            foreach (string column in new[] { HASH_P, HASH_F })
            {
                if (!db.ColumnExists(table, column))
                {
                    log?.Invoke(Level.Info, Resources.DATABASE_CREATING_TABLE, new Dictionary<string, object> { { Resources.TABLE, table }, { Resources.NAME, column } });
                    db.Execute(string.Format(alterTableAddColumnHash, table, column));
                }
            }
        }

        #endregion

        #region Checking

        /// <summary>
        /// Checks one row: its own hash, its link to the hashed row before it, and the link of the
        /// row after it.
        /// </summary>
        public static HashStatusTypes MySqlVerifyHashInformationOnRow(MySqlBase db, string table, string queryEntryById, string queryLastRowAnte, string queryFirstRowPost, int id, ListModel<ColumnModel> columnModels)
        {
            return VerifyRow(sql => db.ExecuteQuery(sql), table, queryEntryById, queryLastRowAnte, queryFirstRowPost, id);
        }

        public static HashStatusTypes SqlServerVerifyHashInformationOnRow(SqlServerBase db, string table, string queryEntryById, string queryLastRowAnte, string queryFirstRowPost, int id, ListModel<ColumnModel> columnModels)
        {
            return VerifyRow(sql => db.ExecuteQuery(sql), table, queryEntryById, queryLastRowAnte, queryFirstRowPost, id);
        }

        private static HashStatusTypes VerifyRow(Func<string, DataTable> query, string table, string queryEntryById, string queryLastRowAnte, string queryFirstRowPost, int id)
        {
            DataRow row = FirstRow(query(string.Format(queryEntryById, table, id)));
            string hashF = GetHash(row, HASH_F);
            string hashP = GetHash(row, HASH_P);
            if (row == null || hashF == null || hashP == null)
                return HashStatusTypes.NotHashed;

            int algorithm = ClsCryptography.GetAlgorithm(hashF);
            if (!string.Equals(ComputeRowHash(row, algorithm), hashF, StringComparison.OrdinalIgnoreCase))
                return HashStatusTypes.Modified;

            DataRow previous = FirstRow(query(string.Format(queryLastRowAnte, table, id)));
            if (!string.Equals(ComputeLinkHash(GetHash(previous, HASH_F), hashF, algorithm), hashP, StringComparison.OrdinalIgnoreCase))
                return HashStatusTypes.Modified;

            DataRow next = FirstRow(query(string.Format(queryFirstRowPost, table, id)));
            string nextHashF = GetHash(next, HASH_F);
            string nextHashP = GetHash(next, HASH_P);
            if (nextHashF != null && nextHashP != null
                && !string.Equals(ComputeLinkHash(hashF, nextHashF, ClsCryptography.GetAlgorithm(nextHashF)), nextHashP, StringComparison.OrdinalIgnoreCase))
                return HashStatusTypes.Modified;

            return HashStatusTypes.Intact;
        }

        #endregion
    }
}
