/*
 * Runs end-to-end checks of log monitoring, consolidation, retention and backup against a started
 * service process, plus one in-process check of filter matching. Each service test writes a fresh
 * administrator into the shared user store and starts the service with its own lock file. It then
 * signs in, looks up remote object interfaces by fixed ids, and creates filters, templates and a
 * localhost host through remote method calls. The service runs templates asynchronously, so the
 * tests poll results, statuses, tables or files every 200 ms until a deadline. Cleanup runs in
 * nested finally blocks: remote deletes first, then the client, the service process and local
 * files or databases, so local cleanup still runs if a remote delete throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatform.Client;
using XPlatformShared.Protocols;
using XPlatformWindowsShared.Protocols;
using Xunit;

namespace ServerManager.Tests.Service
{
    /// <summary>
    /// The log monitors and log repositories, run through the started service.
    /// </summary>
    [Collection("Service")]
    public class LogRepositoryTests
    {
        /// <summary>
        /// Interface ids of the service's remote objects. Each test picks its definitions out of
        /// GetInterfaceDefinitions by one of these ids with Single, which throws when none or more
        /// than one definition carries the id.
        /// </summary>
        private const string FILTERS_OBJECT_ID = "830F946ACE34415780100A5DE63D2F4D";
        private const string HOSTS_OBJECT_ID = "5B0E60D6C1A94B0C9B1B3F8E2A7D4C11";
        private const string MONITORS_OBJECT_ID = "CD56E278DCDF43A692AD9E20C383F192";
        private const string DATA_PROVIDERS_OBJECT_ID = "C76BED8F7B7A4011AC6029E12B32A9B9";
        private const string LOG_REPOSITORY_OBJECT_ID = "7A738BDEB9B54565AD2607F7F38BC1D6";

        /// <summary>
        /// A text-log monitor with a filter ("contains" the test's word) on a file the test writes:
        /// the first run takes the file's end, lines appended without the word leave the result
        /// untriggered, a line with it raises the filter action's warning.
        /// </summary>
        [Fact]
        public async Task TextLogMonitorFiresOnMatchingLinesOnly()
        {
            // A fresh user name and password for each run keep this test apart from earlier runs
            // and from the other tests. The name is the prefix plus the first eight hex digits of
            // a GUID.
            string user = "tlm" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            // The user is written to the store file under common application data, in the
            // Administrators group, before the service is started and signed in to below.
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            // Template, host and filter share one unique name. The trigger word is unique too, so
            // only lines this test writes can match the filter.
            string name = "Text log test " + Guid.NewGuid().ToString("N").Substring(0, 8), word = "ALARM" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // A unique temporary directory holds the watched file; the outer finally deletes it
            // recursively after the service has stopped.
            var directory = Path.Combine(Path.GetTempPath(), "sms-textlog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, "app.log");
            // The file already holds one line, so the monitor's first run has an existing end to
            // start from.
            File.WriteAllText(file, "start\r\n");

            // Each test uses its own lock file path; the same path is handed to Stop in the
            // finally block.
            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            // These are declared outside the try so the finally block can undo whatever was
            // created. A null reference means the step was never reached.
            BaseClient client = null;
            RemoteObjectAccessProtocolClient roap = null;
            ObjectInterfaceDefinition templates = null, hosts = null, filters = null;
            TemplateModel template = null;
            HostModel host = null;
            FilterModel filter = null;
            try
            {
                // SignIn hands back the client, the remote object protocol client and the
                // templates interface definition, and all three are used below.
                var (c, r, t) = ServiceStartTests.SignIn(user, password);
                client = c;
                roap = r;
                templates = t;
                hosts = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == HOSTS_OBJECT_ID);
                filters = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == FILTERS_OBJECT_ID);
                var monitors = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == MONITORS_OBJECT_ID);

                // A TextLog filter holds a subtype model whose inner model is the complex filter.
                // Its root group gets a single CONTAINS criterion on the line pattern with the
                // unique word.
                filter = new FilterModel(FilterTypes.TextLog) { Name = name };
                var complex = (BaseComplexFilterModel)((BaseSubTypeFilterModel)filter.TypeModel).TypeModel;
                complex.Group.AddChild(new Criteria { CriteriaType = CriteriaType.TextLogPattern, Operand = BaseCriteria.CONTAINS, Value = word });
                // Create returns the stored filter. Its Id is needed by the monitor item below and
                // by cleanup. Every remote call passes this test object as its first argument.
                filter = (FilterModel)await roap.InvokeMethodAsync(filters, "Create", new object[] { this, filter });

                // The mask is the exact path of the test's file, so the monitor watches just that
                // one file.
                var item = new TextLogMonitorItemModel { Mask = file };
                // The Warning trigger level is what makes the fired item result's state Warning,
                // as asserted near the end.
                item.FilterActionModels.Add(new FilterActionModel { FilterId = filter.Id, TriggerLevel = TriggerLevelTypes.Warning });
                var textLogs = new TextLogMonitorModel();
                textLogs.ItemModels.Add(item);
                // The template nests the text-log item list inside a log monitor model whose log
                // type is TextLog.
                template = new TemplateModel(TemplateTypes.TextLogMonitor) { Name = name, TypeModel = new LogMonitorModel { LogType = LogTypes.TextLog, TypeModel = textLogs } };
                template = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, template });
                host = (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, new HostModel("localhost") { Name = name } });
                // AssignTemplateToHost answers with a bool; false fails the test before any run is
                // requested.
                Assert.True((bool)await roap.InvokeMethodAsync(hosts, "AssignTemplateToHost", new object[] { this, host.Id, template.Id }));

                // Requests a run of the template for the host and waits for an item result that
                // started at or after the request, returning it. Both loops below share one
                // 30-second deadline.
                async Task<TextLogMonitorItemResultModel> Run()
                {
                    // Captured before Execute, so results of earlier runs, whose StartTime is
                    // older, are skipped by the filter below.
                    var started = DateTime.Now;
                    var deadline = DateTime.Now.AddSeconds(30);
                    // A run that has given its result may still be finishing: the service then answers "Already running".
                    while (true)
                    {
                        try
                        {
                            // Host and template ids go as a two-element array. A successful call
                            // leaves the retry loop.
                            await roap.InvokeMethodAsync(monitors, "Execute", new object[] { this, new[] { host.Id, template.Id } });
                            break;
                        }
                        catch (Exception e) when (e.Message.Contains("Already running") && DateTime.Now < deadline)
                        {
                            // Only the "Already running" error is retried, and only until the
                            // deadline. Any other error, or this one after the deadline, fails the
                            // test.
                            await Task.Delay(200);
                        }
                    }
                    // Polls the stored results until one belongs to a run begun after the request.
                    while (true)
                    {
                        try
                        {
                            var results = (SResultModel[])await roap.InvokeMethodAsync(monitors, "GetResultModels", new object[] { this, host.Id, template.Id });
                            // Of the results, only text-log item results count. A scheduled run
                            // that happened to start after started is accepted too, since it reads
                            // the same file.
                            var result = results.Select(s => s.ResultModel).OfType<TextLogMonitorItemResultModel>().FirstOrDefault(i => i.StartTime >= started);
                            if (result != null)
                                return result;
                        }
                        catch (Exception) when (DateTime.Now < deadline) { }
                        // A failing read is ignored while time remains. After the deadline the
                        // catch filter is false, so the error itself propagates; a missing result
                        // fails here instead.
                        Assert.True(DateTime.Now < deadline, "The text-log monitor gave no result");
                        await Task.Delay(200);
                    }
                }

                // The first run takes the file's current end as its starting point. A null
                // Exception shows the file could be opened and read.
                var first = await Run();
                Assert.Null(first.Exception);
                // Two lines without the word. With the 7 bytes of "start\r\n", the file grows to 7
                // + 14 + 14 = 35 bytes, since every character here takes one byte in UTF-8.
                File.AppendAllText(file, "a quiet line\r\nanother line\r\n");
                // Runs on request and the monitor's own runs read the same state: the lines are read
                // once, by whichever run comes first; the monitor's last triggered result tells whether
                // a run fired.
                async Task<SResultModel> Triggered() => ((MonitorStatusModel)await roap.InvokeMethodAsync(monitors, "GetStatus", new object[] { this, new[] { host.Id, template.Id } })).LastTriggeredResultModel;
                await Run();
                // The condition runs the monitor each time round until a result reports
                // LastKnownLength at least the file's length, 35 bytes here, meaning some run has
                // read the quiet lines.
                for (var deadline = DateTime.Now.AddSeconds(30); (await Run()).LastKnownLength < new FileInfo(file).Length; await Task.Delay(200))
                    Assert.True(DateTime.Now < deadline, "The quiet lines were not read");
                // The quiet lines were read, yet nothing fired, because no line contains the word.
                Assert.Null(await Triggered());
                // One line without the word and one with it, appended together.
                File.AppendAllText(file, "one more\r\nthe " + word + " line\r\n");
                // This run or a scheduled one reads the new lines. The status is then polled,
                // because either of them may be the run that fired.
                await Run();
                SResultModel triggered = null;
                // Each turn assigns the status's triggered result, leaving the loop once it is not
                // null.
                for (var deadline = DateTime.Now.AddSeconds(30); (triggered = await Triggered()) == null; await Task.Delay(200))
                    Assert.True(DateTime.Now < deadline, "The text-log monitor did not fire");
                // The triggered result is a text-log monitor result; Single requires exactly one
                // text-log item result among its items.
                var fired = ((TextLogMonitorResultModel)triggered.ResultModel).ResultItems.Select(i => i.ResultModel).OfType<TextLogMonitorItemResultModel>().Single();
                Assert.Equal(ResultState.Warning, fired.State);
                // Both appended lines were read by the firing run, so it reports 2 entries, not
                // just the single matching line.
                Assert.Equal(2, fired.NumberOfEntriesDownloaded);
            }
            finally
            {
                try
                {
                    // Deletes run in reverse order of creation. The host holds the template
                    // assignment, and the template's item names the filter.
                    if (host != null)
                        await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                    // `template?.Id > 0` is false when template is null, and false for an Id that
                    // is not positive. So only a model with a positive Id, as Create returned, is
                    // deleted.
                    if (template?.Id > 0)
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id });
                    if (filter?.Id > 0)
                        await roap.InvokeMethodAsync(filters, "Delete", new object[] { this, filter.Id });
                }
                finally
                {
                    // client is still null if SignIn threw, hence the null-conditional Close.
                    client?.Close();
                    ServiceStartTests.Stop(process, lockFile);
                    // The temporary directory is removed only after the service process has been
                    // stopped.
                    Directory.Delete(directory, true);
                }
            }
        }

        /// <summary>
        /// A text-log consolidation template copies the lines of a file the test writes into the
        /// primary (SQLite) store; the log repository object reads them back through a filter, two
        /// entries a page.
        /// </summary>
        [Fact]
        public async Task TextLogConsolidationIsReadBackWithFilterAndPaging()
        {
            // Same per-run user setup as the monitor test, with its own prefix.
            string user = "tlc" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            string name = "Text log test " + Guid.NewGuid().ToString("N").Substring(0, 8), word = "ALARM" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var directory = Path.Combine(Path.GetTempPath(), "sms-textlog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, "app.log");
            // Five lines, three with the word. Newest first they are five, four, three, two, one,
            // and the matching ones are five, three and one.
            File.WriteAllText(file, $"one {word}\r\ntwo\r\nthree {word}\r\nfour\r\nfive {word}\r\n");

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            BaseClient client = null;
            RemoteObjectAccessProtocolClient roap = null;
            ObjectInterfaceDefinition templates = null, hosts = null;
            TemplateModel template = null;
            HostModel host = null;
            try
            {
                var (c, r, t) = ServiceStartTests.SignIn(user, password);
                client = c;
                roap = r;
                templates = t;
                hosts = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == HOSTS_OBJECT_ID);
                var monitors = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == MONITORS_OBJECT_ID);
                var providers = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == DATA_PROVIDERS_OBJECT_ID);
                var repository = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == LOG_REPOSITORY_OBJECT_ID);
                // The store currently holding the Primary role is where the consolidation writes;
                // Single requires exactly one such provider.
                var primary = ((DataProviderModel[])await roap.InvokeMethodAsync(providers, "Read", new object[] { this })).Single(p => p.TypeModel.Role == DataProviderRoleTypes.Primary);

                var textLogs = new TextLogConsolidationModel();
                // Tail is the read method for the file.
                textLogs.ItemModels.Add(new TextLogConsolidationItemModel { Mask = file, ReadMethod = ReadMethodTypes.Tail });
                template = new TemplateModel(TemplateTypes.TextLogConsolidation) { Name = name, TypeModel = new LogConsolidationModel { LogType = LogTypes.TextLog, TypeModel = textLogs } };
                template = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, template });
                host = (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, new HostModel("localhost") { Name = name } });
                Assert.True((bool)await roap.InvokeMethodAsync(hosts, "AssignTemplateToHost", new object[] { this, host.Id, template.Id }));
                // A single run is requested and no result is awaited. The reads below poll until
                // the lines appear.
                await roap.InvokeMethodAsync(monitors, "Execute", new object[] { this, new[] { host.Id, template.Id } });

                // This filter is never created on the server; it travels inside the reader
                // parameters of each read.
                var filter = new FilterModel(FilterTypes.TextLog);
                ((BaseComplexFilterModel)((BaseSubTypeFilterModel)filter.TypeModel).TypeModel).Group.AddChild(new Criteria { CriteriaType = CriteriaType.TextLogPattern, Operand = BaseCriteria.CONTAINS, Value = word });
                // Positions count entries, newest first; a page short of matches reads on (auto advance).
                async Task<string[]> Read(int position)
                {
                    // Reads one page of two entries from the given entry position, filtered by the
                    // word. The file path fills both path arguments, as ReadLog does with the log
                    // name.
                    var response = (TableReadResponse)await roap.InvokeMethodAsync(repository, "GetTextLogTable", new object[] { this, primary.Id, name, file, file,
                        new TextLogReaderParams { PageType = LogViewerPageTypes.Entries, XPerPage = 2, MoveToPage = position, AutoAdvance = true, ShowInfo = true, ShowWarning = true, ShowCritical = true, FilterModel = filter }, false });
                    // With no table, the assertion message is the server's error text.
                    Assert.True(response.DataTable != null, response.Error);
                    // The message column is found by its key, not by its position in the table.
                    var message = response.DataTable.Columns.FindIndex(c => c.Key == "MESSAGE");
                    // Keeps each message's first word. For example, "five ALARMabc123" becomes
                    // "five".
                    return response.DataTable.Rows.Select(r => ((string)r.Cells[message]).Split(' ')[0]).ToArray();
                }
                // The consolidation runs asynchronously, so an empty first page is retried until
                // the deadline.
                var first = await Read(1);
                for (var deadline = DateTime.Now.AddSeconds(30); first.Length == 0; first = await Read(1))
                {
                    Assert.True(DateTime.Now < deadline, "Nothing was consolidated");
                    await Task.Delay(200);
                }
                // From entry 1 (five), the page takes matches newest first until it has two: five,
                // then three, skipping four.
                Assert.Equal(new[] { "five", "three" }, first);
                // Position 5 is the fifth newest entry, "one", which matches. Nothing older
                // exists, so the page holds that single entry.
                Assert.Equal(new[] { "one" }, await Read(5));
            }
            finally
            {
                try
                {
                    if (host != null)
                        await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                    if (template?.Id > 0)
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id });
                }
                finally
                {
                    client?.Close();
                    ServiceStartTests.Stop(process, lockFile);
                    Directory.Delete(directory, true);
                }
            }
        }

        /// <summary>
        /// The same consolidation into MariaDB: a MySQL data provider on a database and user the
        /// test makes is initialized and made the primary (the SQLite primary loses the role), a
        /// text-log consolidation writes the lines there and the log repository reads them back;
        /// the SQLite primary gets its role back at the end.
        /// </summary>
        [Fact]
        public async Task TextLogConsolidationIntoMariaDbIsReadBack()
        {
            // One short id names the user, database, template, host and directory, so the MariaDB
            // objects can be dropped by name at the end.
            var id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string user = "tlm" + id, password = Guid.NewGuid().ToString("N"), database = "sms_textlog_" + id;
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            string name = "Text log test " + id;
            var directory = Path.Combine(Path.GetTempPath(), "sms-textlog-" + id);
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, "app.log");
            // Three lines with no filter word; all of them are expected back, newest first.
            File.WriteAllText(file, "one\r\ntwo\r\nthree\r\n");
            NetworkMonitorTests.MariaDb($"CREATE DATABASE {database}; CREATE USER '{user}'@'localhost' IDENTIFIED BY '{password}'; CREATE USER '{user}'@'127.0.0.1' IDENTIFIED BY '{password}'; " +
                $"GRANT ALL ON {database}.* TO '{user}'@'localhost'; GRANT ALL ON {database}.* TO '{user}'@'127.0.0.1';");

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            BaseClient client = null;
            RemoteObjectAccessProtocolClient roap = null;
            ObjectInterfaceDefinition templates = null, hosts = null, providers = null;
            TemplateModel template = null;
            HostModel host = null;
            DataProviderModel sqlite = null, mySql = null;
            try
            {
                var (c, r, t) = ServiceStartTests.SignIn(user, password);
                client = c;
                roap = r;
                templates = t;
                hosts = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == HOSTS_OBJECT_ID);
                providers = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == DATA_PROVIDERS_OBJECT_ID);
                var monitors = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == MONITORS_OBJECT_ID);
                var repository = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == LOG_REPOSITORY_OBJECT_ID);
                // The current primary is captured before the switch. Its model still carries the
                // Primary role, and cleanup sends it back with Update to restore that role.
                sqlite = ((DataProviderModel[])await roap.InvokeMethodAsync(providers, "Read", new object[] { this })).Single(p => p.TypeModel.Role == DataProviderRoleTypes.Primary);

                // The new provider has the MySql type and points at the test's database and user.
                var model = new DataProviderModel(DataProviderTypes.MySql) { Name = name };
                var typeModel = (MySqlDataProviderModel)model.TypeModel;
                typeModel.Host = "127.0.0.1";
                typeModel.Database = database;
                typeModel.UserName = user;
                typeModel.Pswd = password;
                typeModel.Role = DataProviderRoleTypes.Primary;
                // Initialize is called on the model before Create; the false argument is passed as
                // given.
                await roap.InvokeMethodAsync(providers, "Initialize", new object[] { this, model, false });
                mySql = (DataProviderModel)await roap.InvokeMethodAsync(providers, "Create", new object[] { this, model });
                // Reading all providers again shows the effect of creating a primary: the new one
                // holds Primary and the SQLite one was moved to Unassigned.
                var roles = ((DataProviderModel[])await roap.InvokeMethodAsync(providers, "Read", new object[] { this })).ToDictionary(p => p.Id, p => p.TypeModel.Role);
                Assert.Equal(DataProviderRoleTypes.Primary, roles[mySql.Id]);
                Assert.Equal(DataProviderRoleTypes.Unassigned, roles[sqlite.Id]);

                var textLogs = new TextLogConsolidationModel();
                textLogs.ItemModels.Add(new TextLogConsolidationItemModel { Mask = file, ReadMethod = ReadMethodTypes.Tail });
                template = new TemplateModel(TemplateTypes.TextLogConsolidation) { Name = name, TypeModel = new LogConsolidationModel { LogType = LogTypes.TextLog, TypeModel = textLogs } };
                template = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, template });
                host = (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, new HostModel("localhost") { Name = name } });
                Assert.True((bool)await roap.InvokeMethodAsync(hosts, "AssignTemplateToHost", new object[] { this, host.Id, template.Id }));
                await roap.InvokeMethodAsync(monitors, "Execute", new object[] { this, new[] { host.Id, template.Id } });

                // Reads the first page of ten entries from the MariaDB provider with no filter,
                // returning whole messages.
                async Task<string[]> Read()
                {
                    var response = (TableReadResponse)await roap.InvokeMethodAsync(repository, "GetTextLogTable", new object[] { this, mySql.Id, name, file, file,
                        new TextLogReaderParams { PageType = LogViewerPageTypes.Entries, XPerPage = 10, MoveToPage = 1, ShowInfo = true, ShowWarning = true, ShowCritical = true }, false });
                    Assert.True(response.DataTable != null, response.Error);
                    var message = response.DataTable.Columns.FindIndex(c => c.Key == "MESSAGE");
                    return response.DataTable.Rows.Select(r => (string)r.Cells[message]).ToArray();
                }
                var lines = await Read();
                // Polls until all three lines are in, since the consolidation runs in the
                // background.
                for (var deadline = DateTime.Now.AddSeconds(30); lines.Length < 3; lines = await Read())
                {
                    Assert.True(DateTime.Now < deadline, "Nothing was consolidated into MariaDB");
                    await Task.Delay(200);
                }
                // Entries come back newest first, so the file's order is reversed.
                Assert.Equal(new[] { "three", "two", "one" }, lines);
            }
            finally
            {
                try
                {
                    if (host != null)
                        await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                    if (template?.Id > 0)
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id });
                    // Restores the SQLite primary with the model read before the switch. This
                    // happens before the MariaDB provider is deleted.
                    if (sqlite != null)
                        await roap.InvokeMethodAsync(providers, "Update", new object[] { this, sqlite });
                    if (mySql != null)
                        await roap.InvokeMethodAsync(providers, "Delete", new object[] { this, mySql.Id });
                }
                finally
                {
                    client?.Close();
                    ServiceStartTests.Stop(process, lockFile);
                    Directory.Delete(directory, true);
                    // Drops the database and both users after the service stops. IF EXISTS lets
                    // this run even when setup stopped partway.
                    NetworkMonitorTests.MariaDb($"DROP DATABASE IF EXISTS {database}; DROP USER IF EXISTS '{user}'@'localhost'; DROP USER IF EXISTS '{user}'@'127.0.0.1';");
                }
            }
        }

        /// <summary>
        /// Retention of the primary store: rows the test writes into a consolidated text log with
        /// old and new dates; a retention template with a filter removes only the old rows that
        /// match it, without the filter (moving to the archive) all old rows go into the archive
        /// store, and the new rows stay.
        /// </summary>
        [Fact]
        public async Task RetentionRemovesOldRowsAndKeepsNewOnes()
        {
            var id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string user = "tlr" + id, password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            // The log name is unique per run and serves both as the consolidation item's logical
            // name and as the store's log key.
            string name = "Text log test " + id, log = "retention-" + id + ".log";

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            BaseClient client = null;
            RemoteObjectAccessProtocolClient roap = null;
            ObjectInterfaceDefinition templates = null, hosts = null, filters = null;
            TemplateModel consolidation = null, retention = null;
            HostModel host = null;
            FilterModel filter = null;
            DataProviderModel primary = null, archive = null;
            try
            {
                var (c, r, t) = ServiceStartTests.SignIn(user, password);
                client = c;
                roap = r;
                templates = t;
                hosts = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == HOSTS_OBJECT_ID);
                filters = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == FILTERS_OBJECT_ID);
                var providers = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == DATA_PROVIDERS_OBJECT_ID);
                // Exactly one Primary and one Archive provider must exist. The archive receives
                // the moved rows in the second retention pass.
                primary = ((DataProviderModel[])await roap.InvokeMethodAsync(providers, "Read", new object[] { this })).Single(p => p.TypeModel.Role == DataProviderRoleTypes.Primary);
                archive = ((DataProviderModel[])await roap.InvokeMethodAsync(providers, "Read", new object[] { this })).Single(p => p.TypeModel.Role == DataProviderRoleTypes.Archive);

                // The host's consolidation template names the log (retention truncates the logs of these templates).
                var textLogs = new TextLogConsolidationModel();
                // No file is written at this path; the rows go straight into the primary store
                // below.
                textLogs.ItemModels.Add(new TextLogConsolidationItemModel { Mask = Path.Combine(Path.GetTempPath(), log), LogicalFileName = log });
                consolidation = new TemplateModel(TemplateTypes.TextLogConsolidation) { Name = name, TypeModel = new LogConsolidationModel { LogType = LogTypes.TextLog, TypeModel = textLogs } };
                consolidation = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, consolidation });
                host = (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, new HostModel("localhost") { Name = name } });
                Assert.True((bool)await roap.InvokeMethodAsync(hosts, "AssignTemplateToHost", new object[] { this, host.Id, consolidation.Id }));
                var now = DateTime.Now;
                // Writes three rows into the primary store under the host's name and the log name,
                // which are the keys ReadLog later uses. Their ages are 40 days, 35 days and 1
                // hour.
                using (var store = new ServerManagerService.SqliteTextLogDatabase(name, log, (SqliteDataProviderModel)primary.TypeModel, new XPlatformShared.Logger(), CancellationToken.None))
                {
                    store.StartSession();
                    store.WriteToSession(new TextLogEntry("old drop") { DateTime = now.AddDays(-40) });
                    store.WriteToSession(new TextLogEntry("old keep") { DateTime = now.AddDays(-35) });
                    store.WriteToSession(new TextLogEntry("new drop") { DateTime = now.AddHours(-1) });
                    // The rows become visible only once the session is committed.
                    store.CommitSession();
                }

                filter = new FilterModel(FilterTypes.TextLog) { Name = name };
                ((BaseComplexFilterModel)((BaseSubTypeFilterModel)filter.TypeModel).TypeModel).Group.AddChild(new Criteria { CriteriaType = CriteriaType.TextLogPattern, Operand = BaseCriteria.CONTAINS, Value = "drop" });
                filter = (FilterModel)await roap.InvokeMethodAsync(filters, "Create", new object[] { this, filter });
                // With MaxDays 30, "old drop" (40 days) and "old keep" (35 days) are old. The
                // filter "drop" matches "old drop" and "new drop", so only "old drop" is both old
                // and matching.
                var policy = new LogRetentionModel { MaxDays = 30, FilterId = filter.Id };
                // The retention policy is carried by a LogBackup-type template and assigned to the
                // same host as the consolidation.
                retention = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, new TemplateModel(TemplateTypes.LogBackup) { Name = name + " retention", TypeModel = policy } });
                Assert.True((bool)await roap.InvokeMethodAsync(hosts, "AssignTemplateToHost", new object[] { this, host.Id, retention.Id }));

                // After the filtered pass the primary must hold "new drop", then "old keep",
                // newest first.
                await RunRetentionUntil(roap, host, retention, primary, log, LogTypes.TextLog, "new drop", "old keep");
                // Clearing the filter id and choosing the archive option change the policy. Update
                // pushes the changed template to the service.
                policy.FilterId = 0;
                policy.TruncateOption = TruncateOptionTypes.ArchiveSizeExceedsDays;
                retention.TypeModel = policy;
                await roap.InvokeMethodAsync(templates, "Update", new object[] { this, retention });
                // Without the filter, "old keep" is the one old row left. It leaves the primary,
                // and only "new drop" stays.
                await RunRetentionUntil(roap, host, retention, primary, log, LogTypes.TextLog, "new drop");
                // The moved row is now readable from the archive store under the same host and
                // log.
                Assert.Equal(new[] { "old keep" }, await ReadLog(roap, archive, name, log, LogTypes.TextLog));

                // Deleting another host's log of the same path leaves this host's log.
                using (var store = new ServerManagerService.SqliteTextLogDatabase("other " + name, log, (SqliteDataProviderModel)archive.TypeModel, new XPlatformShared.Logger(), CancellationToken.None))
                {
                    store.StartSession();
                    store.WriteToSession(new TextLogEntry("other host") { DateTime = now });
                    store.CommitSession();
                    store.Delete();
                }
                Assert.Equal(new[] { "old keep" }, await ReadLog(roap, archive, name, log, LogTypes.TextLog));
            }
            finally
            {
                try
                {
                    // Deletes in reverse order of creation: the host first, then both templates,
                    // then the filter.
                    if (host != null)
                        await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                    if (retention?.Id > 0)
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, retention.Id });
                    if (consolidation?.Id > 0)
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, consolidation.Id });
                    if (filter?.Id > 0)
                        await roap.InvokeMethodAsync(filters, "Delete", new object[] { this, filter.Id });
                }
                finally
                {
                    client?.Close();
                    ServiceStartTests.Stop(process, lockFile);
                    // After the service has stopped, this test's rows are removed from both
                    // stores. Where skips a provider that was never read.
                    foreach (var provider in new[] { primary, archive }.Where(p => p != null))
                        using (var store = new ServerManagerService.SqliteTextLogDatabase(name, log, (SqliteDataProviderModel)provider.TypeModel, new XPlatformShared.Logger(), CancellationToken.None))
                            store.Delete();
                }
            }
        }

        /// <summary>
        /// Retention with the archive option for an event log: rows the test writes into the
        /// primary store of a consolidated event log, one older than the policy's days and one
        /// new; the run moves the old row into the archive store and keeps the new one.
        /// </summary>
        [Fact]
        public async Task EventLogRetentionMovesOldRowsToTheArchive()
        {
            var id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string user = "elr" + id, password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            // The unique log name is used both as the event log name of the consolidation item and
            // as the store's log key.
            string name = "Event log test " + id, log = "SmsRetention" + id;

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            BaseClient client = null;
            RemoteObjectAccessProtocolClient roap = null;
            ObjectInterfaceDefinition templates = null, hosts = null;
            TemplateModel consolidation = null, retention = null;
            HostModel host = null;
            DataProviderModel primary = null, archive = null;
            try
            {
                var (c, r, t) = ServiceStartTests.SignIn(user, password);
                client = c;
                roap = r;
                templates = t;
                hosts = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == HOSTS_OBJECT_ID);
                var providers = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == DATA_PROVIDERS_OBJECT_ID);
                primary = ((DataProviderModel[])await roap.InvokeMethodAsync(providers, "Read", new object[] { this })).Single(p => p.TypeModel.Role == DataProviderRoleTypes.Primary);
                archive = ((DataProviderModel[])await roap.InvokeMethodAsync(providers, "Read", new object[] { this })).Single(p => p.TypeModel.Role == DataProviderRoleTypes.Archive);

                var eventLogs = new EventLogConsolidationModel();
                // The item is marked as an application log.
                eventLogs.ItemModels.Add(new EventLogConsolidationItemModel(log) { IsApplicationLog = true });
                consolidation = new TemplateModel(TemplateTypes.LogConsolidation) { Name = name, TypeModel = new LogConsolidationModel { LogType = LogTypes.EventLog, TypeModel = eventLogs } };
                consolidation = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, consolidation });
                host = (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, new HostModel("localhost") { Name = name } });
                Assert.True((bool)await roap.InvokeMethodAsync(hosts, "AssignTemplateToHost", new object[] { this, host.Id, consolidation.Id }));
                var now = DateTime.Now;
                // Writes one event 40 days old and one 1 hour old into the primary store. Host is
                // set to the host's name, the key ReadLog reads by.
                using (var store = new ServerManagerService.SqliteEventLogDatabase(name, log, (SqliteDataProviderModel)primary.TypeModel, new XPlatformShared.Logger(), CancellationToken.None))
                {
                    store.StartSession();
                    foreach (var (message, date) in new[] { ("old", now.AddDays(-40)), ("new", now.AddHours(-1)) })
                    {
                        // TimeGenerated is given in ticks of the chosen date; the message is set
                        // through SetMessage.
                        var entry = new CBEventLogEntry { Host = name, Level = EvriVio.EventLogEntryType.Information, EventIdentifier = 7031, TimeGenerated = date.Ticks };
                        entry.SetMessage(message);
                        store.WriteToSession(entry);
                    }
                    store.CommitSession();
                }

                // No filter and the archive option: every row older than 30 days moves to the
                // archive, so only "old" qualifies.
                var policy = new LogRetentionModel { MaxDays = 30, TruncateOption = TruncateOptionTypes.ArchiveSizeExceedsDays };
                retention = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, new TemplateModel(TemplateTypes.LogBackup) { Name = name + " retention", TypeModel = policy } });
                Assert.True((bool)await roap.InvokeMethodAsync(hosts, "AssignTemplateToHost", new object[] { this, host.Id, retention.Id }));

                // The primary must end up holding just "new".
                await RunRetentionUntil(roap, host, retention, primary, log, LogTypes.EventLog, "new");
                // The archive holds the moved "old" row.
                Assert.Equal(new[] { "old" }, await ReadLog(roap, archive, name, log, LogTypes.EventLog));
            }
            finally
            {
                try
                {
                    if (host != null)
                        await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                    if (retention?.Id > 0)
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, retention.Id });
                    if (consolidation?.Id > 0)
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, consolidation.Id });
                }
                finally
                {
                    client?.Close();
                    ServiceStartTests.Stop(process, lockFile);
                    // Removes this test's event rows from both stores after the service has
                    // stopped.
                    foreach (var provider in new[] { primary, archive }.Where(p => p != null))
                        using (var store = new ServerManagerService.SqliteEventLogDatabase(name, log, (SqliteDataProviderModel)provider.TypeModel, new XPlatformShared.Logger(), CancellationToken.None))
                            store.Delete();
                }
            }
        }

        /// <summary>
        /// Runs the host's retention template until the primary store holds just the expected
        /// messages, newest first. The template also runs on its own schedule: each run on request
        /// is awaited, then the rows are read.
        /// </summary>
        private async Task RunRetentionUntil(RemoteObjectAccessProtocolClient roap, HostModel host, TemplateModel retention, DataProviderModel primary, string log, LogTypes kind, params string[] expected)
        {
            // The loop has no exit condition. It ends by returning on a match, or by the deadline
            // assertion in its iterator, which lists what the primary still holds.
            var monitors = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == MONITORS_OBJECT_ID);
            for (var deadline = DateTime.Now.AddSeconds(30); ; Assert.True(DateTime.Now < deadline, "Retention left " + string.Join(", ", await ReadLog(roap, primary, host.Name, log, kind))))
            {
                // Captured before Execute, so only a run ending after this request counts as done.
                var started = DateTime.Now;
                await roap.InvokeMethodAsync(monitors, "Execute", new object[] { this, new[] { host.Id, retention.Id } });
                // Each requested run has its own 30-second wait for a result.
                for (var runDeadline = DateTime.Now.AddSeconds(30); ; await Task.Delay(200))
                {
                    var results = (SResultModel[])await roap.InvokeMethodAsync(monitors, "GetResultModels", new object[] { this, host.Id, retention.Id });
                    // Retention results are collections: their items are flattened and the first
                    // retention item result that ended at or after started is taken. A scheduled
                    // run that ended then is accepted as well.
                    var result = results.Select(s => s.ResultModel).OfType<BaseCollectionResultModel>().SelectMany(m => m.ResultItems).Select(s => s.ResultModel).OfType<BaseLogRetentionResultModel>().FirstOrDefault(i => i.EndTime >= started);
                    if (result != null)
                    {
                        // A run that reported an error fails the test, with the exception text as
                        // the message.
                        Assert.True(result.Exception == null, result.Exception?.ToString());
                        break;
                    }
                    Assert.True(DateTime.Now < runDeadline, "The retention gave no result");
                }
                // SequenceEqual checks order as well as content. For example, after the filtered
                // pass expected is "new drop", "old keep", and any other order or extra row means
                // another attempt.
                if ((await ReadLog(roap, primary, host.Name, log, kind)).SequenceEqual(expected))
                    return;
            }
        }

        /// <summary>The messages of a text or event log in a store, newest first.</summary>
        private async Task<string[]> ReadLog(RemoteObjectAccessProtocolClient roap, DataProviderModel store, string host, string log, LogTypes kind)
        {
            var repository = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == LOG_REPOSITORY_OBJECT_ID);
            // Text and event logs need different reader parameter types; both are handled through
            // the shared base type.
            var readerParams = kind == LogTypes.TextLog ? new TextLogReaderParams() : (ReaderParams)new EventLogReaderParams();
            readerParams.PageType = LogViewerPageTypes.Entries;
            readerParams.XPerPage = 10;
            readerParams.MoveToPage = 1;
            // All three levels are shown, so no row is hidden by level, and a page of ten covers
            // every row these tests write.
            readerParams.ShowInfo = readerParams.ShowWarning = readerParams.ShowCritical = true;
            // The text-log table call takes the log name in two arguments, while the event-log
            // call takes it once.
            var response = (TableReadResponse)await roap.InvokeMethodAsync(repository, kind == LogTypes.TextLog ? "GetTextLogTable" : "GetEventLogTable", kind == LogTypes.TextLog
                ? new object[] { this, store.Id, host, log, log, readerParams, false }
                : new object[] { this, store.Id, host, log, readerParams, false });
            Assert.True(response.DataTable != null, response.Error);
            var message = response.DataTable.Columns.FindIndex(c => c.Key == "MESSAGE");
            // Whole messages are returned, newest first, in the table's row order.
            return response.DataTable.Rows.Select(r => (string)r.Cells[message]).ToArray();
        }

        /// <summary>
        /// A text-log backup template run on a file the test writes copies it into the backup
        /// folder.
        /// </summary>
        [Fact]
        public async Task TextLogBackupWritesTheBackupFile()
        {
            string user = "tlb" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            // The line's text is unique, so finding it in the backup proves this file was copied.
            string name = "Text log test " + Guid.NewGuid().ToString("N").Substring(0, 8), text = "backed up " + Guid.NewGuid().ToString("N") + "\r\n";
            var directory = Path.Combine(Path.GetTempPath(), "sms-textlog-" + Guid.NewGuid().ToString("N"));
            // The backups folder lies inside the temporary directory, so the recursive delete in
            // cleanup removes it too.
            var backups = Path.Combine(directory, "backups");
            Directory.CreateDirectory(backups);
            var file = Path.Combine(directory, "app.log");
            File.WriteAllText(file, text);

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            BaseClient client = null;
            RemoteObjectAccessProtocolClient roap = null;
            ObjectInterfaceDefinition templates = null, hosts = null;
            TemplateModel template = null;
            HostModel host = null;
            try
            {
                var (c, r, t) = ServiceStartTests.SignIn(user, password);
                client = c;
                roap = r;
                templates = t;
                hosts = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == HOSTS_OBJECT_ID);
                var monitors = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == MONITORS_OBJECT_ID);

                var textLogs = new TextLogBackupModel();
                // The asserts below expect this directory pattern to put the copy directly into
                // the backups folder, named app.log.
                textLogs.ItemModels.Add(new TextLogBackupItemModel { Name = file, DirectoryName = Path.Combine(backups, "{LOG}") });
                template = new TemplateModel(TemplateTypes.TextLogBackup) { Name = name, TypeModel = new LogBackupModel { LogType = LogTypes.TextLog, TypeModel = textLogs } };
                template = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, template });
                host = (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, new HostModel("localhost") { Name = name } });
                Assert.True((bool)await roap.InvokeMethodAsync(hosts, "AssignTemplateToHost", new object[] { this, host.Id, template.Id }));
                await roap.InvokeMethodAsync(monitors, "Execute", new object[] { this, new[] { host.Id, template.Id } });

                // Waits for any file to appear; only the top level of the backups folder is
                // searched.
                for (var deadline = DateTime.Now.AddSeconds(30); Directory.GetFiles(backups).Length == 0; await Task.Delay(200))
                    Assert.True(DateTime.Now < deadline, "No backup file was written");
                // Single requires exactly one backup file.
                var backup = Directory.GetFiles(backups).Single();
                Assert.Equal("app.log", Path.GetFileName(backup));
                // The file may exist before its content is complete, so the check polls. Trim
                // drops the line break from the expected text.
                for (var deadline = DateTime.Now.AddSeconds(10); !File.ReadAllText(backup).Contains(text.Trim()); await Task.Delay(200))
                    Assert.True(DateTime.Now < deadline, "The backup file does not hold the log");
            }
            finally
            {
                try
                {
                    if (host != null)
                        await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                    if (template?.Id > 0)
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id });
                }
                finally
                {
                    client?.Close();
                    ServiceStartTests.Stop(process, lockFile);
                    Directory.Delete(directory, true);
                }
            }
        }

        /// <summary>
        /// The filter rules the log monitors rest on: a complex filter's tree (AND/OR, negated
        /// brackets closed by an end marker, regular expressions, case), criteria that do not apply
        /// to an entry's log type, event log levels as flags and message fields, and a simple
        /// event log filter with listed and excluded event ids.
        /// </summary>
        [Fact]
        public void FilterMatchesEntriesByItsCriteria()
        {
            // A null filter matches no entry, while a new filter with an empty tree matches every
            // entry.
            Assert.False(new FilterExecuter<TextLogEntry>(null).IsMatch(new TextLogEntry("x")));
            Assert.True(new FilterExecuter<TextLogEntry>(new FilterModel(FilterTypes.TextLog)).IsMatch(new TextLogEntry("x")));

            // disk AND NOT (ok at the end) OR PANIC (case kept)
            var filter = new FilterModel(FilterTypes.TextLog);
            // The tree reads: contains DISK, AND NOT a bracket holding the regex "ok$" on the
            // message, the end marker closing that bracket, OR message PANIC with case, AND event
            // id 1.
            var group = ((BaseComplexFilterModel)((BaseSubTypeFilterModel)filter.TypeModel).TypeModel).Group;
            group.AddChild(new Criteria { CriteriaType = CriteriaType.TextLogPattern, Operand = BaseCriteria.CONTAINS, Value = "DISK" });
            var bracket = new CriteriaGroup { Logical = "AND", Not = true };
            bracket.AddChild(new Criteria { CriteriaType = CriteriaType.Message, Operand = "=", Value = "ok$", UseRegEx = true });
            group.AddChild(bracket);
            group.AddChild(new CriteriaGroup { IsEndOfGroup = true });
            group.AddChild(new Criteria { Logical = "OR", CriteriaType = CriteriaType.Message, Operand = "=", Value = "PANIC", MatchCase = true });
            // An event id criterion does not apply to text entries. "PANIC" still matches below,
            // so this AND term does not make text entries fail.
            group.AddChild(new Criteria { Logical = "AND", CriteriaType = CriteriaType.EventLogEventId, Operand = "=", Value = "1" });
            var text = new FilterExecuter<TextLogEntry>(filter);
            // "disk full" contains DISK without regard to case and does not end with "ok", so the
            // first branch holds.
            Assert.True(text.IsMatch(new TextLogEntry("disk full")));
            // "disk check ok" ends with "ok", so the negated bracket is false; it is not "PANIC"
            // either.
            Assert.False(text.IsMatch(new TextLogEntry("disk check ok")));
            Assert.False(text.IsMatch(new TextLogEntry("cpu high")));
            // "PANIC" fails the DISK branch but matches the OR term exactly.
            Assert.True(text.IsMatch(new TextLogEntry("PANIC")));
            // With MatchCase set, "panic" does not equal "PANIC", and it has no "disk", so nothing
            // matches.
            Assert.False(text.IsMatch(new TextLogEntry("panic")));

            // Warning and Error (flags 2 and 1) and the account under "New Logon", not the one under "Subject"
            filter = new FilterModel(FilterTypes.EventLog);
            ((BaseSubTypeFilterModel)filter.TypeModel).Type = FilterSubTypes.Complex;
            group = ((BaseComplexFilterModel)((BaseSubTypeFilterModel)filter.TypeModel).TypeModel).Group;
            // With mask 3, Warning and Error entries pass the severity test and Information
            // entries do not.
            group.AddChild(new Criteria { CriteriaType = CriteriaType.EventLogSeverity, Operand = "=", IntValue = 3 });
            // A message token criterion names a section heading, a field in it and the value that
            // field must hold.
            var token = new Criteria { Logical = "AND", CriteriaType = CriteriaType.EventLogMessageToken, Operand = "=" };
            token.GenericPropertyModel.Group = "New Logon";
            token.GenericPropertyModel.Name = "Account Name";
            token.GenericPropertyModel.Value = "SYSTEM";
            group.AddChild(token);
            CBEventLogEntry Entry(EvriVio.EventLogEntryType level, string text)
            {
                var entry = new CBEventLogEntry { Level = level };
                entry.SetMessage(text);
                return entry;
            }
            var events = new FilterExecuter<CBEventLogEntry>(filter);
            // The message holds "Account Name" twice. "admin" sits under Subject and "SYSTEM"
            // under New Logon, so only the New Logon field can satisfy the criterion.
            var message = "Subject:\r\n\tAccount Name:\t\tadmin\r\nNew Logon:\r\n\tAccount Name:\t\tSYSTEM\r\n";
            Assert.True(events.IsMatch(Entry(EvriVio.EventLogEntryType.Warning, message)));
            // Same message, but Information is outside mask 3, so the severity term fails.
            Assert.False(events.IsMatch(Entry(EvriVio.EventLogEntryType.Information, message)));
            // Error passes the severity test, yet with "bob" under New Logon the token term fails.
            Assert.False(events.IsMatch(Entry(EvriVio.EventLogEntryType.Error, message.Replace("SYSTEM", "bob"))));

            // a simple filter: failure audits of any event but 4625 and 4771
            filter = new FilterModel(FilterTypes.EventLog);
            ((EventLogSimpleFilterModel)((BaseSubTypeFilterModel)filter.TypeModel).TypeModel).CriteriaModels.Add(
                new EventLogFilterCriteriaModel { Events = "4625, 4771", FailureAudit = true, Visibility = FilterVisibiliyTypes.Exclude }, true);
            events = new FilterExecuter<CBEventLogEntry>(filter);
            // 4776 is not in the excluded list and the entry is a failure audit, so it matches.
            Assert.True(events.IsMatch(new CBEventLogEntry { Level = EvriVio.EventLogEntryType.FailureAudit, EventIdentifier = 4776 }));
            // 4771 is listed as excluded, so it does not match.
            Assert.False(events.IsMatch(new CBEventLogEntry { Level = EvriVio.EventLogEntryType.FailureAudit, EventIdentifier = 4771 }));
            // A success audit is not selected by this criterion, whatever its event id.
            Assert.False(events.IsMatch(new CBEventLogEntry { Level = EvriVio.EventLogEntryType.SuccessAudit, EventIdentifier = 4776 }));
        }
    }
}
