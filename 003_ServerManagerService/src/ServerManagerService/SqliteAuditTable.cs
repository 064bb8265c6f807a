/*
 * Stores audit records and their comments in a SQLite database through one SqliteBase helper,
 * building each statement by filling a SqliteResources template with values passed through the
 * helper's format methods. Every read treats the error number held in ERROR_NOT_EXISTS as a
 * missing table and returns a default, null or empty result instead of failing. Create and
 * CreateComment respond to that same error by creating the table and running the prebuilt insert
 * again, so the tables come into being on the first write. Filtered reads go through
 * GetAuditQuery, which turns column filters and optional date bounds into a where clause.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading;
using XPlatformShared.Data;
using ServerManagerService.LogRepository.Sqlite;
using XPlatformShared;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
    public class SqliteAuditTable : IAuditTable, IDisposable
    {       
        /// <summary>
        /// Error number that every catch block here treats as a missing table; any other number is
        /// rethrown.
        /// </summary>
        private const int ERROR_NOT_EXISTS = 32513;

        /// <summary>
        /// Single connection helper shared by all methods, built in the constructor and released by
        /// Dispose.
        /// </summary>
        private SqliteBase db;

        /// <summary>
        /// Only the oldest-entry and latest-entry query templates receive this name; the other
        /// templates are used without it.
        /// </summary>
        private readonly string TABLE = "audit";

        public SqliteAuditTable(SqliteDataProviderModel model, ISenderLogger logger, CancellationToken cancellationToken)
        {
            // The path and both timeouts come from the provider model, and the cancellation token
            // is handed to the helper.
            db = new SqliteBase(model.Path, model.ConnectionTimeout, model.CommandTimeout, cancellationToken);
        }

        public void Dispose()
        {
            db.Dispose();
        }

        public string GetConnectionInformation()
        {
            // Returns the helper's path, which was taken from model.Path in the constructor.
            return db.Path;
        }

        public DateTime GetOldestDateTime()
        {
            try
            {
                string sql = string.Format(SqliteResources.QUERY_OLDEST_ENTRY_DATE, TABLE);
                DataTable dt = db.ExecuteQuery(sql);
                // Reads column 0 of the first row; with no rows, or with a missing table below,
                // the result is default(DateTime), which is DateTime.MinValue.
                return (dt.Rows.Count > 0) ? DBBase.GetDateTime(dt.Rows[0], 0) : default(DateTime);
            }
            catch (SQLiteException ex)
            {
                if (ex.GetNumber() == ERROR_NOT_EXISTS) //doesn't exist
                    return default(DateTime);
                throw ex;
            }
        }

        public AuditItemModel GetLastEntry()
        {
            try
            {
                string sql = string.Format(SqliteResources.QUERY_LATEST_ENTRY, TABLE);
                DataTable dt = db.ExecuteQuery(sql);
                if (dt.Rows.Count > 0)
                {
                    // Only the first row is mapped; a missing table and an empty result both fall
                    // through to return null.
                    return new AuditItemModel(dt.Rows[0]);
                }
            }
            catch (SQLiteException ex)
            {
                if (ex.GetNumber() != ERROR_NOT_EXISTS)//doesn't exist
                    throw;
            }

            return null;
        }

        public int Create(AuditItemModel model)
        {
            // One timestamp fills both the created and updated columns, so a new record starts
            // with equal values.
            DateTime now = DateTime.Now;

            // Argument order must match the placeholders of INSERT_AUDIT; the enums are cast to
            // byte, and ResultState to a nullable byte, before formatting.
            string sql = string.Format(SqliteResources.INSERT_AUDIT,
                (byte)model.ObjectType,
                model.ExecutableId,
                model.HostId,
                db.FormatString(model.Name),
                db.FormatString(model.ExecutedBy),
                db.Format((byte?)model.ResultState),
                db.FormatString(model.Message),
                db.Format(model.StartTime),
                db.Format(model.EndTime),
                db.FormatString(model.AssignedTo),
                db.Format(model.DateDue),
                (byte)model.AuditState,
                SqliteBase.Format(now),
                db.FormatString(model.CreatedBy),
                SqliteBase.Format(now),
                db.FormatString(model.UpdatedBy));

            try
            {
                // The identity of the new row is written back to model.Id as well as returned.
                model.Id = db.ExecuteQueryIdentity(sql);
                return model.Id;
            }
            catch (SQLiteException ex)
            {
                if (ex.GetNumber() != ERROR_NOT_EXISTS) //doesn't exist
                    throw ex;

                // On a missing table the audit table is created and the same insert is run once
                // more; a second failure propagates.
                db.Execute(SqliteResources.CREATE_TABLE_AUDIT);
                // As in the first attempt, this identity is copied to model.Id.
                model.Id = db.ExecuteQueryIdentity(sql);
                return model.Id;
            }
        }

        public void Update(AuditItemModel model)
        {
            // Only name, assignee, state, due date and the update fields are written, and
            // UpdatedAt comes from the model rather than the clock as in Create.
            string sql = string.Format(SqliteResources.UPDATE_AUDIT,
                model.Id,
                db.FormatString(model.Name),
                db.FormatString(model.AssignedTo),
                (byte)model.AuditState,
                db.Format(model.DateDue),
                SqliteBase.Format(model.UpdatedAt),
                db.FormatString(model.UpdatedBy));
            // SQLite errors, including a missing table, are not caught here and reach the caller.
            db.Execute(sql);
        }

        public void Delete(int id)
        {
            string sql = string.Format(SqliteResources.DELETE_AUDIT,
                id);
            db.Execute(sql);
        }

        public List<AuditItemModel> Read(DataTableFilterModel model)
        {           
            // Created before the try so that a missing table yields an empty list rather than
            // null.
            List<AuditItemModel> items = new List<AuditItemModel>();
            try
            {
                string sql = GetAuditQuery(model);
                DataTable dt = db.ExecuteQuery(sql);
                foreach (DataRow dr in dt.Rows)
                {
                    items.Add(new AuditItemModel(dr));
                }
            }
            catch (SQLiteException ex)
            {
                if (ex.GetNumber() != ERROR_NOT_EXISTS)//doesn't exist
                    throw ex;
            }

            return items;
        }

        /// <summary>
        /// Same as the other overload, but the query also bounds the `date` column by both dates,
        /// inclusively.
        /// </summary>
        public List<AuditItemModel> Read(DataTableFilterModel model, DateTime startDate, DateTime endDate)
        {
            List<AuditItemModel> items = new List<AuditItemModel>();
            try
            {
                string sql = GetAuditQuery(model, startDate, endDate);
                DataTable dt = db.ExecuteQuery(sql);
                foreach (DataRow dr in dt.Rows)
                {
                    items.Add(new AuditItemModel(dr));
                }
            }
            catch (SQLiteException ex)
            {
                if (ex.GetNumber() != ERROR_NOT_EXISTS)//doesn't exist
                    throw ex;
            }

            return items;
        }

        /// <summary>
        /// Joins the clause of each enabled filter with and; keys are compared case-sensitively,
        /// and keys other than STATE, NAME and ASSIGNED_TO are ignored. With no clauses the
        /// template receives an empty string, so every row is queried.
        /// </summary>
        private string GetAuditQuery(DataTableFilterModel f, DateTime? startDate = null, DateTime? endDate = null)
        {
            StringBuilder where = new StringBuilder();
            foreach (ColumnFilterModel column in f.Items)
            {
                if (column.Key == "STATE")
                {
                    if (column.IsEnabled())
                    {
                        if (where.Length > 0) where.Append(" and ");

                        where.Append("(");

                        int c = 0;
                        // Enabled items whose text parses as an AuditStateTypes member become
                        // alternatives joined by or; two items parsing to values 1 and 3 give
                        // (`audit_state`=1 or `audit_state`=3). Disabled or unparsable items are
                        // skipped, and c counts only the items written.
                        foreach (ColumnFilterItemModel item in column.Items)
                        {
                            AuditStateTypes level;
                            if (item.Enabled)
                                if (Enum.TryParse(item.Text, out level))
                                {
                                    if (c == 0)
                                        where.Append("`audit_state`=" + (byte)level);
                                    else
                                        where.Append(" or `audit_state`=" + (byte)level);
                                    c++;
                                }
                        }

                        where.Append(")");
                    }
                }
                else if (column.Key == "NAME" || column.Key == "ASSIGNED_TO")
                {
                    if (column.IsEnabled())
                    {
                        if (where.Length > 0) where.Append(" and ");

                        where.Append("(");

                        int c = 0;
                        foreach (ColumnFilterItemModel item in column.Items)
                        {
                            if (item.Enabled)
                            {
                                // The column name is the key lowercased, so NAME filters `name`
                                // and ASSIGNED_TO filters `assigned_to`; each value passes through
                                // FormatString before it is appended.
                                string value = db.FormatString(item.Text);
                                if (c == 0)
                                    where.Append("`" + column.Key.ToLower() + "`=" + value);
                                else
                                    where.Append(" or `" + column.Key.ToLower() + "`=" + value);
                                c++;
                            }
                        }

                        where.Append(")");
                    }
                }
            }

            // Both bounds compare against the `date` column, and either one may be given without
            // the other.
            if (startDate != null)
            {
                if (where.Length > 0) where.Append(" and ");

                where.Append("`date` >= " + db.Format(startDate.Value));
            }

            if (endDate != null)
            {
                if (where.Length > 0) where.Append(" and ");

                where.Append("`date` <= " + db.Format(endDate.Value));
            }

            string cond = where.ToString();
            if (cond.Length > 0)
                return string.Format(SqliteResources.QUERY_AUDIT, " where " + cond);
            return string.Format(SqliteResources.QUERY_AUDIT, string.Empty);
        }

        public int CreateComment(AuditCommentModel model)
        {
            // As in Create, a single timestamp fills both the created and the updated columns.
            DateTime now = DateTime.Now;

            string sql = string.Format(SqliteResources.INSERT_AUDIT_COMMENT, 
                model.AuditId,
                db.FormatString(model.Comment),
                SqliteBase.Format(now),
                db.FormatString(model.CreatedBy),
                SqliteBase.Format(now),
                db.FormatString(model.UpdatedBy));

            try
            {
                // Returns the new comment's identity without writing it back to the model, unlike
                // Create.
                return db.ExecuteQueryIdentity(sql);
            }
            catch (SQLiteException ex)
            {
                if (ex.GetNumber() != ERROR_NOT_EXISTS) //doesn't exist
                    throw ex;

                // Creates the comments table and reruns the insert once; any other error number
                // was already rethrown above.
                db.Execute(SqliteResources.CREATE_TABLE_AUDIT_COMMENTS);
                return db.ExecuteQueryIdentity(sql);
            }
        }

        public List<AuditCommentModel> ReadComments(int auditId)
        {
            List<AuditCommentModel> items = new List<AuditCommentModel>();
            try
            {
                // Comments are selected by their parent audit id, and a missing comments table
                // yields an empty list.
                string sql = string.Format(SqliteResources.QUERY_AUDIT_COMMENTS,auditId);
                DataTable dt = db.ExecuteQuery(sql);
                foreach (DataRow dr in dt.Rows)
                {
                    items.Add(new AuditCommentModel(dr));
                }
            }
            catch (SQLiteException ex)
            {
                if (ex.GetNumber() != ERROR_NOT_EXISTS)//doesn't exist
                    throw ex;
            }

            return items;
        }

        public void UpdateComment(AuditCommentModel model)
        {
            // Only the text and the update fields change, and UpdatedAt is taken from the model.
            string sql = string.Format(SqliteResources.UPDATE_AUDIT_COMMENT,
                model.Id,
                db.FormatString(model.Comment),
                SqliteBase.Format(model.UpdatedAt),
                db.FormatString(model.UpdatedBy));
            db.Execute(sql);
        }

        public void DeleteComment(int id)
        {
            string sql = string.Format(SqliteResources.DELETE_AUDIT_COMMENT, id);
                
            db.Execute(sql);
        }
    }
}
