/*
 * Tests the date-range filter used by log reads and the SQLite connection wrapper. The range test
 * fixes a clock value, passes it to UpdateTimes and then probes IsMatch and ContinueReading. The
 * SQLite test builds a database inside a per-instance temporary folder and runs table creation,
 * committed and rolled-back transactions, queries and schema checks on it.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using ServerManagerLibrary;
using XPlatformShared.Data;
using XPlatformWindowsShared.Data;
using Xunit;

namespace ServerManager.Tests.Library
{
    /// <summary>
    /// The date ranges that log reads filter on, and the SQLite connection base the
    /// SQLite log databases use.
    /// </summary>
    public class RepositoryTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a folder named from a fresh GUID, so runs never share a database
        /// file. The constructor creates the folder and Dispose deletes it with everything inside.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "smrep-" + Guid.NewGuid().ToString("N"));

        public RepositoryTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DateRangeOfLastHours()
        {
            var now = new DateTime(2026, 3, 5, 14, 0, 0);
            var range = new DateCriteriaModel { Value = DateRangeTypes.LastXHours, LastXHours = 2 };
            // UpdateTimes computes the window from the given time, so it has to run again whenever
            // Value or LastXHours changes. With LastXHours 2, a point 90 minutes back falls inside
            // the window and a point 3 hours back falls outside.
            range.UpdateTimes(now);
            Assert.True(range.IsMatch(now.AddMinutes(-90)));
            Assert.False(range.IsMatch(now.AddHours(-3)));
            // ContinueReading also answers false for the entry three hours back, which lies before
            // the window's start.
            Assert.False(range.ContinueReading(now.AddHours(-3)));

            // With Yesterday the window is the previous calendar day: an hour before midnight of
            // that day matches, and half past midnight of the fixed day does not.
            range.Value = DateRangeTypes.Yesterday;
            range.UpdateTimes(now);
            Assert.True(range.IsMatch(new DateTime(2026, 3, 4, 23, 0, 0)));
            Assert.False(range.IsMatch(new DateTime(2026, 3, 5, 0, 30, 0)));
        }

        [Fact]
        public void SqliteBaseWritesReadsAndRollsBack()
        {
            // Only the outer folder exists beforehand. The final File.Exists check shows that
            // SqliteBase creates the Log Databases subfolder and the file itself.
            string path = Path.Combine(folder, "Log Databases", "test.db");
            using (var db = new SqliteBase(path, 30, 60, CancellationToken.None))
            {
                db.Execute("create table [log] ([id] INTEGER PRIMARY KEY AUTOINCREMENT, [date] INTEGER NOT NULL, [message] TEXT NULL)");
                Assert.True(db.TableExists("log"));
                Assert.False(db.TableExists("other"));

                db.BeginTransaction();
                // Values are written into the SQL text. Format gives the date's stored form and
                // FormatString quotes the text, whose apostrophe must survive the read-back below.
                // The trailing last_insert_rowid select returns the new id.
                int first = db.ExecuteQueryIdentity("insert into [log] ([date], [message]) values (" + SqliteBase.Format(new DateTime(2026, 1, 1)) + ", " + db.FormatString("it's one") + "); select last_insert_rowid();");
                int second = db.ExecuteQueryIdentity("insert into [log] ([date], [message]) values (" + SqliteBase.Format(new DateTime(2026, 1, 2)) + ", " + db.FormatString(null) + "); select last_insert_rowid();");
                db.CommitTransaction();
                // Two inserts in one committed transaction get consecutive ids.
                Assert.Equal(first + 1, second);

                db.BeginTransaction();
                db.Execute("delete from [log]");
                // The rollback undoes the delete, so both committed rows remain.
                db.Rollback();
                Assert.Equal(2, db.GetRecordCount("log"));

                DataTable dt = db.ExecuteQuery("select * from [log] order by [date] desc");
                // Descending date order puts the later insert in row 0. GetDateTime converts
                // column 1 back from its stored form.
                Assert.Equal(new DateTime(2026, 1, 2), SqliteBase.GetDateTime(dt.Rows[0], 1));
                Assert.Equal("it's one", dt.Rows[1]["message"]);

                Assert.False(db.ColumnExists("log", "notes"));
                db.Execute("alter table [log] add column [notes] TEXT NULL");
                Assert.True(db.ColumnExists("log", "notes"));
                // The test expects the dot and the slash to become underscores.
                Assert.Equal("HOST_app_log", db.EscapeTableName("HOST.app/log"));
            }
            Assert.True(File.Exists(path));
        }
    }
}
