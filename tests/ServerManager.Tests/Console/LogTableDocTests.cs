using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ServerManager.Tests.Service;
using ServerManagerLibrary;
using XPlatformShared;
using Xunit;

namespace ServerManager.Tests.Console
{
    /// <summary>
    /// The paged log viewers: a log of the log repository opened from its node under the data provider in the
    /// console's explorer, read page by page from the started service's log repository object.
    /// </summary>
    [Collection("Service")]
    public class LogTableDocTests : IClassFixture<StartedServiceFixture>
    {
        private const string MONITORS_OBJECT_ID = "CD56E278DCDF43A692AD9E20C383F192";

        private readonly StartedServiceFixture fixture;

        public LogTableDocTests(StartedServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        private static string[] FirstWords(TextLogTableDocViewModel doc)
        {
            var message = doc.DataTable.Columns.FindIndex(c => c.Key == "MESSAGE");
            return doc.ItemVMs.Select(r => r.DisplayValues[message].Split(' ')[0]).ToArray();
        }

        /// <summary>
        /// Lines a text-log consolidation copied into the primary (SQLite) store appear as a log node of the primary data
        /// provider; its table document, two entries a page (the viewer options), shows the newest entries, with a filter
        /// only the matching ones, and pages to the older ones and back (no page before the first or after the last); a
        /// log whose data provider is gone shows the service's error instead of rows.
        /// </summary>
        [Fact]
        public async Task TextLogTableDoc_OpenedFromTheExplorer_ShowsFilteredPagesOfTheStoredLog()
        {
            var vm = await fixture.SignIn();
            string name = "Log table " + Guid.NewGuid().ToString("N").Substring(0, 8), word = "ALARM" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var directory = Path.Combine(Path.GetTempPath(), "sms-logtable-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, "app.log");
            File.WriteAllText(file, $"one {word}\r\ntwo\r\nthree {word}\r\nfour\r\nfive {word}\r\n");
            Commands.GetTextLogViewerOptionsViewModel = sender => new TextLogViewerOptionsViewModel { PageSize = 2 };
            TemplateModel template = null;
            HostModel host = null;
            LogRepositoryLogViewModel node = null;
            try
            {
                var textLogs = new TextLogConsolidationModel();
                textLogs.ItemModels.Add(new TextLogConsolidationItemModel { Mask = file, ReadMethod = ReadMethodTypes.Tail });
                template = (TemplateModel)await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Create", new TemplateModel(TemplateTypes.TextLogConsolidation) { Name = name, TypeModel = new LogConsolidationModel { LogType = LogTypes.TextLog, TypeModel = textLogs } });
                host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel("localhost") { Name = name });
                await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "AssignTemplateToHost", host.Id, template.Id);
                await vm.InvokeAsync(MONITORS_OBJECT_ID, "Execute", new[] { host.Id, template.Id });

                await vm.LoadExplorerAsync();
                var provider = vm.DataProviderVMs.Children.OfType<DataProviderViewModel>().Single(p => p.Model.TypeModel.Role == DataProviderRoleTypes.Primary);
                // What expanding the node does; read again until the consolidation has stored the log.
                node = await SyslogSnmpTests.Poll(async () =>
                {
                    await provider.LoadLogsAsync();
                    return provider.Children.OfType<LogRepositoryLogViewModel>().SingleOrDefault(n => n.Model.LogType == LogTypes.TextLog && n.Model.Host == name.ToUpper() && n.Model.Log == file);
                }, n => n != null, "the text log's node");

                node.ViewDetail();
                var doc = Assert.IsType<TextLogTableDocViewModel>(Assert.Single(vm.DocumentVMs, d => d.Node == node));
                var completed = false;
                doc.OnComplete = () => completed = true;
                doc.InitializationComplete();
                await SyslogSnmpTests.Poll(async () =>
                {
                    if (!doc.IsWaitingForResult && doc.TotalEntryCount < 5)
                        await doc.RefreshAsync();
                    return doc;
                }, d => !d.IsWaitingForResult && d.TotalEntryCount == 5, "the five consolidated lines");
                Assert.True(completed);
                Assert.Null(doc.Error);
                Assert.Equal(new[] { "five", "four" }, FirstWords(doc));

                var filter = new FilterModel(FilterTypes.TextLog);
                ((BaseComplexFilterModel)((BaseSubTypeFilterModel)filter.TypeModel).TypeModel).Group.AddChild(new Criteria { CriteriaType = CriteriaType.TextLogPattern, Operand = BaseCriteria.CONTAINS, Value = word });
                await doc.ApplyFilterAsync(filter);
                Assert.Equal(new[] { "five", "three" }, FirstWords(doc));
                await doc.PreviousPage(SelectPosition.Last);
                Assert.Equal(new[] { "five", "three" }, FirstWords(doc));
                await doc.NextPage(SelectPosition.First);
                Assert.Equal(new[] { "one" }, FirstWords(doc));
                Assert.False(doc.HasNextPage, $"{doc.OldestPosition} of {doc.TotalEntryCount}");
                await doc.NextPage(SelectPosition.First);
                Assert.Equal(new[] { "one" }, FirstWords(doc));
                await doc.PreviousPage(SelectPosition.Last);
                Assert.Equal(new[] { "five", "three" }, FirstWords(doc));

                node.ViewDetail();
                Assert.Single(vm.DocumentVMs, d => d.Node == node);

                // The log's node read before its data provider was deleted: the service cannot find the provider.
                var gone = vm.DataProviderVMs.Models.Max(p => p.Id) + 1000;
                var missing = new LogRepositoryLogViewModel(provider, new LogRepositoryLogModel(gone, LogTypes.TextLog, name.ToUpper(), file));
                missing.ViewDetail();
                var missingDoc = (TextLogTableDocViewModel)vm.DocumentVMs.Single(d => d.Node == missing);
                await missingDoc.RefreshAsync();
                Assert.False(string.IsNullOrEmpty(missingDoc.Error), $"{missingDoc.TotalEntryCount} entries, {missingDoc.ItemVMs.Count} rows");
                Assert.Empty(missingDoc.ItemVMs);
            }
            finally
            {
                Commands.GetTextLogViewerOptionsViewModel = null;
                try
                {
                    if (node != null)
                        await vm.InvokeAsync(MainViewModel.LOG_REPOSITORY_OBJECT_ID, "DeleteLog", node.Model);
                }
                finally
                {
                    if (host != null)
                        await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                    if (template != null)
                        await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Delete", template.Id);
                    await vm.CloseAsync();
                    Directory.Delete(directory, true);
                }
            }
        }
    }
}
