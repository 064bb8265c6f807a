/*
 * Integration tests that drive the console's view models against the started service shared
 * through StartedServiceFixture: each test signs in, changes email options, trap server settings,
 * host assignments or report columns through a document or picker, then reads the service's
 * objects back with InvokeAsync to check what was stored. Whatever a test changes is captured
 * first, or created by the test, and is restored or deleted in its finally block before the
 * session closes. This matters because every test in the "Service" collection shares one service.
 * Random eight-character tags keep names from clashing with earlier runs.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Data;
using Xunit;

namespace ServerManager.Tests.Console
{
    /// <summary>
    /// Tools, Options: the options document reads the service's email options and SNMP trap server settings (communities,
    /// OID aliases) and saves them back; the email document mails a table through the service's email object; against the
    /// started service.
    /// </summary>
    [Collection("Service")]
    public class OptionsTests : IClassFixture<StartedServiceFixture>
    {
        /// <summary>
        /// The shared service; each test gets its own console session from SignIn and closes it
        /// with CloseAsync in its finally block.
        /// </summary>
        private readonly StartedServiceFixture fixture;

        public OptionsTests(StartedServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>The email server, a community and an OID alias changed in the options document are read back when it opens again.</summary>
        [Fact]
        public async Task OptionsDocument_SavesEmailOptionsCommunitiesAndOidAliasesInTheService()
        {
            var vm = await fixture.SignIn();
            // The settings are read before anything is edited so the finally block can write them
            // back unchanged, even when an assertion fails.
            var email = (EmailOptionsExModel)await vm.InvokeAsync(EmailPropertiesTabItemViewModel.OBJECT_ID, "ReadEx");
            var snmp = (SnmpTrapServerModel)await vm.InvokeAsync(SnmpTrapServerPropertiesTabViewModel.OBJECT_ID, "Read");
            var unique = Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                // Opening the options document twice must still leave exactly one of it, which the
                // Assert.Single below checks.
                await vm.ViewOptionsDocument();
                await vm.ViewOptionsDocument();
                var doc = Assert.Single(vm.DocumentVMs.OfType<OptionsDocViewModel>());
                // A server name with the tag proves the read-back comes from this save and not
                // from an earlier run.
                doc.EmailTabVM.Model.PrimaryModel.Server = $"smtp-{unique}.test";
                doc.EmailTabVM.Model.PrimaryModel.Port = 2525;
                doc.EmailTabVM.Model.PrimaryModel.From = "sender@example.com";
                doc.SnmpTrapServerTabVM.CommunityVMs.Add(new ListItemViewModel("c" + unique));
                doc.SnmpTrapServerTabVM.OidAliasVMs.Add(new MetaDataRow("1.3.6.1.4.1.31900.8", "alias-" + unique));
                // One save writes the email tab and the trap server tab together.
                await doc.SaveAsync();

                // Closing before reopening makes the document load again from the service rather
                // than show the view models edited above.
                vm.CloseDocumentView<OptionsDocViewModel>();
                await vm.ViewOptionsDocument();
                doc = Assert.Single(vm.DocumentVMs.OfType<OptionsDocViewModel>());
                Assert.Equal($"smtp-{unique}.test", doc.EmailTabVM.Model.PrimaryModel.Server);
                Assert.Equal(2525, doc.EmailTabVM.Model.PrimaryModel.Port);
                Assert.Contains(doc.SnmpTrapServerTabVM.CommunityVMs, c => c.Name == "c" + unique);
                Assert.Contains(doc.SnmpTrapServerTabVM.OidAliasVMs, a => a.Attribute == "1.3.6.1.4.1.31900.8" && a.Value == "alias-" + unique);
            }
            finally
            {
                // The email options and trap server settings are restored from the copies read at
                // the start.
                await vm.InvokeAsync(EmailPropertiesTabItemViewModel.OBJECT_ID, "UpdateEx", email);
                await vm.InvokeAsync(SnmpTrapServerPropertiesTabViewModel.OBJECT_ID, "Update", snmp);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// The options are saved only when every tab is valid: an email server needs a name, a port and a sender address (the
        /// backup too, when it is used); a community no spaces; an OID alias both parts, and one alias per OID.
        /// </summary>
        [Fact]
        public async Task OptionsDocument_RejectsWhatItsTabsRulesReject()
        {
            var vm = await fixture.SignIn();
            try
            {
                await vm.ViewOptionsDocument();
                var doc = Assert.Single(vm.DocumentVMs.OfType<OptionsDocViewModel>());
                var email = doc.EmailTabVM;
                var primary = email.Model.PrimaryModel;
                primary.Server = "smtp.test";
                primary.Port = 25;
                primary.From = "sender@example.com";
                // An empty admin address is accepted; the backup is turned off so only the primary
                // server's fields are checked.
                primary.AdminEmail = "";
                email.Model.IsBackupEnabled = false;
                // The valid baseline: each check below breaks one field and puts it back, so each
                // false result comes from that one field.
                Assert.True(email.Validate());
                primary.From = "not an address";
                Assert.False(email.Validate());
                primary.From = "sender@example.com";
                // A port of zero is refused.
                primary.Port = 0;
                Assert.False(email.Validate());
                primary.Port = 25;
                // A malformed admin address is refused, while the empty one above passes, so the
                // admin address is optional but must be well formed when given.
                primary.AdminEmail = "admin@";
                Assert.False(email.Validate());
                primary.AdminEmail = "";
                // With the backup in use, an empty backup server name makes the tab invalid.
                email.Model.IsBackupEnabled = true;
                email.Model.BackupModel.Server = "";
                Assert.False(email.Validate());
                // The backup is turned off again so the failed save below can come only from the
                // SNMP tab.
                email.Model.IsBackupEnabled = false;

                var snmp = doc.SnmpTrapServerTabVM;
                Assert.True(snmp.Validate());
                var unique = "c" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // A community name with a space makes the trap server tab invalid.
                var community = new ListItemViewModel(unique + " x");
                snmp.CommunityVMs.Add(community);
                Assert.False(snmp.Validate());
                // Saving with an invalid tab throws, and the check below shows the service kept no
                // community starting with the tag.
                await Assert.ThrowsAsync<Exception>(() => doc.SaveAsync());
                Assert.DoesNotContain(((SnmpTrapServerModel)await vm.InvokeAsync(SnmpTrapServerPropertiesTabViewModel.OBJECT_ID, "Read")).Communities, c => c.StartsWith(unique));
                // With the space removed, the same community passes.
                community.Name = unique;
                Assert.True(snmp.Validate());

                // An alias with an OID but no name is invalid until it is given one.
                var alias = new MetaDataRow("1.3.6.1.4.1.31901", null);
                snmp.OidAliasVMs.Add(alias);
                Assert.False(snmp.Validate());
                alias.Value = "first";
                Assert.True(snmp.Validate());
                // The OID differs only by a trailing space, and the test expects it to count as
                // the same OID, so the second alias is refused as a duplicate.
                snmp.OidAliasVMs.Add(new MetaDataRow("1.3.6.1.4.1.31901 ", "second"));
                Assert.False(snmp.Validate());
            }
            finally
            {
                // Only the session is closed, because the one save attempted was rejected, as
                // checked above.
                await vm.CloseAsync();
            }
        }

        /// <summary>The email document mails the table's page through the service's SMTP server, to the address and under the subject given.</summary>
        [Fact]
        public async Task EmailDocument_MailsTheTablePageThroughTheService()
        {
            var vm = await fixture.SignIn();
            var saved = (EmailOptionsExModel)await vm.InvokeAsync(EmailPropertiesTabItemViewModel.OBJECT_ID, "ReadEx");
            // A loopback listener stands in for the SMTP server that the service will connect to.
            var listener = new TcpListener(IPAddress.Loopback, 31910);
            listener.Start();
            var unique = Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                // The receive task starts before the options change so the listener is already
                // accepting when the service sends; its result is the session's transcript.
                var received = Service.ActionTests.ReceiveMail(listener);
                // The primary server points at the listener, and the backup is off with an empty
                // model.
                await vm.InvokeAsync(EmailPropertiesTabItemViewModel.OBJECT_ID, "UpdateEx", new EmailOptionsExModel(
                    new EmailOptionsModel { Server = "127.0.0.1", Port = 31910, From = "sms@example.test", AdminEmail = "admin@example.test" }, false, new EmailOptionsModel()));
                // A one-row table; the tagged message lets the body check below find this mail's
                // content.
                var dt = new DataTableEx("Entries");
                dt.AddColumn("HOST", Resources.HOST, DataTableDataTypes.String, true);
                dt.AddColumn("MESSAGE", Resources.MESSAGE, DataTableDataTypes.String, true);
                dt.AddRow(new object[] { "web01", "entry-" + unique });

                // The page model describes one page holding the single entry.
                vm.ViewEmailDocument(dt, new PageCollectionModel { Name = "Entries", CurrentPage = 1, TotalPages = 1, FilteredCount = 1, TotalEntryCount = 1 });
                var doc = Assert.Single(vm.DocumentVMs.OfType<EmailDocViewModel>());
                // One bad address in a list of recipients makes the whole document invalid.
                doc.To = "ops@example.test; not an address";
                Assert.False(doc.Validate());
                doc.To = "ops@example.test";
                // An empty subject is refused as well.
                doc.Subject = "";
                Assert.False(doc.Validate());
                doc.Subject = "Table " + unique;
                await doc.SendAsync();

                // Waits at most thirty seconds for the service to deliver the mail.
                Assert.True(received.Wait(TimeSpan.FromSeconds(30)), "No mail arrived");
                // The RCPT TO command in the transcript shows the recipient the service used.
                Assert.Contains("RCPT TO:<ops@example.test>", received.Result);
                Assert.Contains("Table " + unique, received.Result);
                // Body takes the message body out of the transcript, so the entry is checked in
                // the body rather than in the headers.
                Assert.Contains("entry-" + unique, Service.ActionTests.Body(received.Result));
            }
            finally
            {
                // The listener is stopped before the saved email options are restored.
                listener.Stop();
                await vm.InvokeAsync(EmailPropertiesTabItemViewModel.OBJECT_ID, "UpdateEx", saved);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// Assign Hosts to Template: the host picker lists the service's hosts from the explorer; the ones ticked are
        /// linked to the template in the service, the others not; picking none is refused, a single picker keeps one.
        /// </summary>
        [Fact]
        public async Task HostPicker_AssignsThePickedHostsToTheTemplateInTheService()
        {
            var vm = await fixture.SignIn();
            var unique = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Left null until created, so the finally block deletes only what this test made.
            HostModel picked = null, other = null;
            TemplateModel template = null;
            try
            {
                picked = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel("picked-" + unique));
                other = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel("other-" + unique));
                template = (TemplateModel)await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Create",
                    new TemplateModel(TemplateTypes.DirectorySize) { Name = "picker " + unique, IsAgentTemplate = true, TypeModel = new DirectorySizeMonitorModel() });
                // The picker lists hosts from the explorer, so the explorer is reloaded to include
                // the two new hosts.
                await vm.LoadExplorerAsync();

                // A picker allowing several hosts; calling Select with nothing ticked throws an
                // ArgumentException.
                var picker = new SelectObjectsViewModel<HostViewModel>(ExplorerObjectTypes.Host, true);
                Assert.Throws<ArgumentException>(() => picker.Select());
                picker.ObjectVMs.Single(h => h.Id == picked.Id).IsChecked = true;
                picker.Select();
                var templateVM = vm.ExplorerNodes.OfType<TemplateViewModel>().First(t => t.Id == template.Id);
                await vm.AssignHostsToTemplate(templateVM, picker.SelectedObjectVMs, true);
                // The links map each host id to the template ids assigned to it.
                var links = (AssignmentsModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "ReadHostTemplateLinks");
                Assert.Contains(template.Id, links.Links[picked.Id]);
                // The unticked host either has no entry at all or has one without this template.
                Assert.False(links.Links.TryGetValue(other.Id, out var ids) && ids.Contains(template.Id));

                // A single-selection picker keeps one host even though two are ticked.
                var single = new SelectObjectsViewModel<HostViewModel>(ExplorerObjectTypes.Host, false);
                foreach (var host in single.ObjectVMs.Where(h => h.Id == picked.Id || h.Id == other.Id))
                    host.IsChecked = true;
                single.Select();
                Assert.Single(single.SelectedObjectVMs);
            }
            finally
            {
                if (template != null)
                    await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Delete", template.Id);
                foreach (var host in new[] { picked, other }.Where(h => h != null))
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// The column editor on a log report's document: a new column is named after the first free place, the order,
        /// names and types given and a removed column are what the reports object stores when the document is saved.
        /// </summary>
        [Fact]
        public async Task ColumnsEditor_SavesTheReportsColumnsInTheService()
        {
            var vm = await fixture.SignIn();
            ReportModel created = null;
            try
            {
                var model = new ReportModel(ReportTypes.TextLog) { Name = "Columns " + Guid.NewGuid().ToString("N").Substring(0, 8) };
                ((ILogReportModel)model.TypeModel).ColumnsModel.Columns.Add(new ColumnModel(Resources.COLUMN + 1, DataTableDataTypes.String, true));
                created = (ReportModel)await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Create", model);
                await vm.LoadExplorerAsync();
                vm.ViewDoc(vm.ExplorerNodes.OfType<ReportViewModel>().Single(r => r.Id == created.Id));
                var doc = vm.DocumentVMs.OfType<ReportPropertiesDocViewModel>().Single(d => d.Model.Id == created.Id);

                var columns = new ColumnsViewModelEx(((ILogReportModel)doc.Model.TypeModel).ColumnsModel);
                var first = Assert.Single(columns.ItemVMs);
                // Add names a column after the first free number: with column 1 taken, this gives
                // column 2, and the next Add gives column 3.
                Assert.Equal(Resources.COLUMN + 2, columns.Add().Key);
                var level = columns.Add();
                level.Name = "Level";
                level.DataType = DataTableDataTypes.Int32;
                // Moving "Level" (key column 3) up puts it before column 2, and removing the first
                // column leaves [column 3, column 2].
                columns.MoveUp(level);
                columns.RemoveItem(first);
                await vm.Save(doc);

                var stored = ((ReportModel[])await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Read")).Single(r => r.Id == created.Id);
                var storedColumns = ((ILogReportModel)stored.TypeModel).ColumnsModel.Columns.Items;
                // The key stays column 3 after the rename; only the name becomes "Level".
                Assert.Equal(new[] { Resources.COLUMN + 3, Resources.COLUMN + 2 }, storedColumns.Select(c => c.Key));
                Assert.Equal(new[] { "Level", Resources.COLUMN + 2 }, storedColumns.Select(c => c.Name));
                Assert.Equal(DataTableDataTypes.Int32, storedColumns[0].DataType);
            }
            finally
            {
                // The report is deleted only if Create returned it.
                if (created != null)
                    await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Delete", created.Id);
                await vm.CloseAsync();
            }
        }
    }
}
