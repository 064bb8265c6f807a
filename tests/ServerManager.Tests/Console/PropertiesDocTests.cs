/*
 * Drives the console's properties documents end to end, using a signed-in console on the shared
 * started service. Each test opens a document through the main view model: a node's ViewDoc,
 * ViewDocs over several nodes, CreateTemplate, CreateReport, or a group's ViewDetail. It then sets
 * fields on the document's tabs, saves through the main view model, and reads the objects back
 * through InvokeAsync to check what the service stored. Each object a test creates is recorded as
 * soon as it exists, so the finally block can delete it and close the console even when an
 * assertion fails midway. The helpers make unique names, find one field of a fields tab by name,
 * and pick one stored model by id out of an object's Read result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ServerManagerLibrary;
using Xunit;

namespace ServerManager.Tests.Console
{
    /// <summary>
    /// The properties documents, from the node or command that opens them (ViewDoc, CreateTemplate, Edit
    /// Hosts and Edit Monitors' ViewDocs, the properties dialog's document) to the service's Create and Update and back.
    /// </summary>
    [Collection("Service")]
    public class PropertiesDocTests : IClassFixture<StartedServiceFixture>
    {
        /// <summary>
        /// Shared across the class by xUnit; each test gets its own view model from SignIn and
        /// closes it in its own finally block.
        /// </summary>
        private readonly StartedServiceFixture fixture;

        public PropertiesDocTests(StartedServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Appends the first eight hex characters of a new GUID, so names stay unique across runs
        /// and between tests sharing the service, e.g. "Host" followed by eight hex characters.
        /// </summary>
        private static string NewName(string kind) => kind + " " + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Casts the tab to a fields tab and returns the one field with that name; the cast or
        /// Single fails the test if the tab has no fields, or if the field is absent or appears
        /// twice.
        /// </summary>
        private static ModelFieldViewModel Field(BaseViewModel tab, string name) => ((ModelFieldsTabViewModel)tab).Fields.Single(f => f.Name == name);

        private static async Task<M> Read<M>(MainViewModel vm, string objectId, uint id) where M : BasePkNameModel
        {
            // Read returns an array of every stored model of that kind, and Single keeps the one
            // with the id, failing the test if that id is missing or repeated.
            return ((M[])await vm.InvokeAsync(objectId, "Read")).Single(m => m.Id == id);
        }

        /// <summary>A new host's document stores it, its node's document changes it (the close asks to save), and Edit Hosts changes two at once.</summary>
        [Fact]
        public async Task HostDocuments_CreateChangeAndEditSeveral()
        {
            var vm = await fixture.SignIn();
            // Filled as each host is created, so the finally block deletes only hosts this test
            // made.
            var ids = new List<uint>();
            try
            {
                // Opens a document for a host node over an empty HostModel; Single on the next
                // line needs it to be the only host properties document open.
                vm.ViewDoc(new HostViewModel(vm.HostVMs, new HostModel(), false));
                var doc = vm.DocumentVMs.OfType<HostPropertiesDocViewModel>().Single();
                // Values go in as strings through the fields tab, so a bool field takes "True";
                // the SFTP port is set on its tab's model instead.
                Field(doc.TabVMs[0], nameof(HostModel.Name)).Value = NewName("Host");
                Field(doc.TabVMs[0], nameof(HostModel.IsUnix)).Value = "True";
                doc.TabVMs.OfType<HostSftpTabViewModel>().Single().Model.Port = 2222;
                // Before the save WindowClosing returns a non-null prompt, and after it returns
                // null, which shows the document tracks unsaved changes.
                Assert.NotNull(vm.WindowClosing(doc));
                await vm.Save(doc);
                // The id is only known once the save has given the document's model its stored id,
                // so it is recorded after Save.
                ids.Add(doc.Model.Id);
                Assert.Null(vm.WindowClosing(doc));
                var stored = await Read<HostModel>(vm, HostsViewModel.OBJECT_ID, doc.Model.Id);
                Assert.True(stored.IsUnix);
                Assert.Equal(2222u, stored.SftpClientModel.Port);

                // First, unlike Single, tolerates the host showing under more than one explorer
                // node.
                var node = vm.ExplorerNodes.OfType<HostViewModel>().First(h => h.Id == stored.Id);
                vm.ViewDoc(node);
                var edit = (HostPropertiesDocViewModel)vm.DocumentVMs.Single(d => d.Node == node);
                // A document opened on an existing host's node carries an inventory tab.
                Assert.Contains(edit.TabVMs, t => t is HostInventoryTabViewModel);
                Field(edit.TabVMs[0], nameof(HostModel.Description)).Value = "changed";
                // The edit sits in the document, not the node: the node's model keeps its old
                // description until the save.
                Assert.NotEqual("changed", node.Model.Description);
                await vm.Save(edit);
                Assert.Equal("changed", (await Read<HostModel>(vm, HostsViewModel.OBJECT_ID, stored.Id)).Description);

                // The second host is created straight through the service, then the explorer is
                // reloaded so its node exists before ViewDocs looks for it.
                ids.Add(((HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel(NewName("Host")))).Id);
                await vm.LoadExplorerAsync();
                // GroupBy on Id with First keeps one node per host in case a host shows twice; two
                // nodes passed to ViewDocs open one batch document rather than two.
                vm.ViewDocs(vm.ExplorerNodes.OfType<HostViewModel>().Where(h => ids.Contains(h.Id)).GroupBy(h => h.Id).Select(g => g.First()));
                var batch = vm.DocumentVMs.OfType<BatchHostPropertiesDocViewModel>().Single();
                // The batch document offers no Name field and starts Description empty, here over
                // one host described "changed" and one with none set.
                Assert.DoesNotContain(((ModelFieldsTabViewModel)batch.TabVMs[0]).Fields, f => f.Name == nameof(HostModel.Name));
                Assert.Equal(string.Empty, Field(batch.TabVMs[0], nameof(HostModel.Description)).Value);
                Field(batch.TabVMs[0], nameof(HostModel.Description)).Value = "both";
                // Saving the batch writes "both" to every host it covers, checked host by host
                // below.
                await vm.Save(batch);
                foreach (var id in ids)
                    Assert.Equal("both", (await Read<HostModel>(vm, HostsViewModel.OBJECT_ID, id)).Description);
            }
            finally
            {
                // Deletes only the recorded hosts; a Delete that throws skips the remaining
                // deletes and the close.
                foreach (var id in ids)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", id);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// A new action from the properties dialog's document, then a new template of the type picked, with its settings,
        /// schedule and that action, assigned to a host; Edit Monitors over templates of two types only turns them off.
        /// </summary>
        [Fact]
        public async Task TemplateDocuments_CreateOfAPickedTypeWithAnActionAndEditSeveral()
        {
            var vm = await fixture.SignIn();
            // Each object stays null until created, so the finally block deletes just what exists.
            TemplateModel cpu = null, ping = null;
            ActionModel action = null;
            HostModel host = null;
            try
            {
                // The action document is built directly over a Syslog action model rather than
                // opened through the main view model, and saves itself with Save(true).
                var actionDoc = new ActionPropertiesDocViewModel(new ActionModel(ActionTypes.Syslog) { Name = NewName("Action") });
                // Email is among the offered types, though this action stays Syslog.
                Assert.Contains(ActionTypes.Email, actionDoc.AvailableTypes.Cast<ActionTypes>());
                await actionDoc.Save(true);
                action = await Read<ActionModel>(vm, ActionsViewModel.OBJECT_ID, actionDoc.Model.Id);
                // The stored action's type model is the Syslog one, so the type given to the
                // ActionModel constructor reached the service.
                Assert.IsType<SyslogActionModel>(action.TypeModel);

                // Opens a new template document with its type still to be picked; PingMonitor
                // among the offered types shows the list is not narrowed to one type.
                vm.CreateTemplate(vm.TemplateVMs, TemplateTypes.All, null);
                var doc = vm.DocumentVMs.OfType<TemplatePropertiesDocViewModel>().Single();
                Assert.True(doc.IsNew);
                Assert.Contains(TemplateTypes.PingMonitor, doc.AvailableTypes.Cast<TemplateTypes>());
                // Type is set first; the tabs read below, including the CPU properties tab, are
                // the document's tabs after that change.
                doc.Type = TemplateTypes.CpuMonitor;
                var general = doc.TabVMs.OfType<GeneralTabViewModel>().Single();
                general.Name = NewName("CPU");
                // Picks the first listed schedule; the check after the save compares against the
                // same list entry.
                general.ScheduleId = general.Schedules.First().Id;
                Field(doc.TabVMs.OfType<CpuPropertiesTabViewModel>().Single(), nameof(CpuMonitorModel.ShowDetail)).Value = "True";
                // Ticks this action in the OnTrigger list; the action was saved before the
                // document opened, and Single fails the test if it is not listed.
                doc.TabVMs.OfType<ActionsTabViewModel>().Single().Lists.Single(l => l.Name == "OnTrigger").Items.Single(i => i.Action.Id == action.Id).IsChecked = true;
                await vm.Save(doc);
                cpu = await Read<TemplateModel>(vm, TemplatesViewModel.OBJECT_ID, doc.Model.Id);
                Assert.Equal(TemplateTypes.CpuMonitor, cpu.Type);
                Assert.True(((CpuMonitorModel)cpu.TypeModel).ShowDetail);
                Assert.Equal(general.Schedules.First().Id, cpu.SchedulesModel.ScheduleId);
                // The trigger list holds exactly this one action id, so the ticked box became the
                // template's OnTrigger actions.
                Assert.Equal(new[] { action.Id }, cpu.OnTriggerActionIdsModel.Ids);

                host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel(NewName("Host")));
                // The ping template needs its type model built by CreateTypeModel; the explorer is
                // reloaded after both creates so their nodes exist.
                ping = (TemplateModel)await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Create", new TemplateModel(TemplateTypes.PingMonitor) { Name = NewName("Ping"), TypeModel = TemplateModel.CreateTypeModel(TemplateTypes.PingMonitor) });
                await vm.LoadExplorerAsync();
                // Keeps the template nodes with IsMonitor false for the two templates, one CPU and
                // one ping.
                var nodes = vm.ExplorerNodes.OfType<TemplateViewModel>().Where(t => !t.IsMonitor && (t.Id == cpu.Id || t.Id == ping.Id)).ToList();
                // Assigns the CPU template to one node of the new host, then checks the service's
                // link map, keyed by host id, lists the template.
                await vm.AssignHostsToTemplate(nodes.Single(t => t.Id == cpu.Id), vm.ExplorerNodes.OfType<HostViewModel>().Where(h => h.Id == host.Id).Take(1), true);
                Assert.Contains(cpu.Id, ((AssignmentsModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "ReadHostTemplateLinks")).Links[host.Id]);

                // Two template nodes of different types open a batch document with a single tab
                // carrying Enabled; saving "False" turns both off.
                vm.ViewDocs(nodes);
                var batch = vm.DocumentVMs.OfType<BatchEnabledPropertiesDocViewModel>().Single();
                Field(batch.TabVMs.Single(), nameof(TemplateModel.Enabled)).Value = "False";
                await vm.Save(batch);
                Assert.False((await Read<TemplateModel>(vm, TemplatesViewModel.OBJECT_ID, cpu.Id)).Enabled);
                Assert.False((await Read<TemplateModel>(vm, TemplatesViewModel.OBJECT_ID, ping.Id)).Enabled);
            }
            finally
            {
                // Deletes whichever templates were created, then the host, then the action.
                foreach (var id in new[] { cpu?.Id, ping?.Id }.Where(i => i != null))
                    await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Delete", id.Value);
                if (host != null)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                if (action != null)
                    await vm.InvokeAsync(ActionsViewModel.OBJECT_ID, "Delete", action.Id);
                await vm.CloseAsync();
            }
        }

        /// <summary>A report of the type picked; a schedule, key value, filter, data provider and directory service from their documents' settings lists; a group renamed in its document.</summary>
        [Fact]
        public async Task OtherDocuments_CreateFromTheirSettings()
        {
            var vm = await fixture.SignIn();
            // Pairs each created object with the object id of the service object that owns it,
            // since these span reports, several settings kinds and groups.
            var created = new List<(string ObjectId, uint Id)>();
            try
            {
                // Opens a new report document; its Type and Name are set on the document itself
                // rather than through a fields tab.
                vm.CreateReport(vm.ReportVMs);
                var report = vm.DocumentVMs.OfType<ReportPropertiesDocViewModel>().Single();
                report.Type = ReportTypes.HostInventory;
                report.Name = NewName("Report");
                await vm.Save(report);
                created.Add((ReportsViewModel.OBJECT_ID, report.Model.Id));
                // The stored type model is the host inventory one, so the picked type reached the
                // service.
                Assert.IsType<HostInventoryReportModel>((await Read<ReportModel>(vm, ReportsViewModel.OBJECT_ID, report.Model.Id)).TypeModel);

                // Each entry is a new node (true as its last argument), the field to set besides
                // Name, and its string value; the data provider's "TypeModel.Host" shows a field
                // name can be a dotted path into the type model.
                var docs = new (TreeNodeViewModel Node, string Field, string Value)[]
                {
                    (new ScheduleViewModel(vm.ScheduleVMs, new ScheduleModel(), true), nameof(ScheduleModel.Type), ScheduleTypes.RealTime.ToString()),
                    (new KeyValueTreeViewModel(vm.KeyValueVMs, new KeyValueModel(), true), nameof(KeyValueModel.Value), "value"),
                    (new FilterViewModel(vm.FilterVMs, new FilterModel(FilterTypes.TextLog), true), nameof(FilterModel.Description), "text lines"),
                    (new DataProviderViewModel(vm.DataProviderVMs, new DataProviderModel(DataProviderTypes.MySql), true), "TypeModel.Host", "127.0.0.1"),
                    (new DirectoryServiceViewModel(vm.DirectoryServiceVMs, new DirectoryServiceModel(), true), nameof(DirectoryServiceModel.Path), "LDAP://127.0.0.1")
                };
                foreach (var (node, field, value) in docs)
                {
                    // Each node's document has a single fields tab, on which Name and the chosen
                    // field are set as strings.
                    vm.ViewDoc(node);
                    var doc = (PropertiesDocViewModel)vm.DocumentVMs.Single(d => d.Node == node);
                    Field(doc.TabVMs.Single(), "Name").Value = NewName(node.GetType().Name);
                    Field(doc.TabVMs.Single(), field).Value = value;
                    await vm.Save(doc);
                    // The node's Root is the settings list it was made under, whose ObjectId
                    // addresses the service calls.
                    var objectId = ((IObjectViewModels)node.Root).ObjectId;
                    // Models[0] holds the saved model with its stored id, recorded for cleanup.
                    created.Add((objectId, doc.Models[0].Id));
                    // Every model of these kinds is read as BaseGroupAssignmentModel, the common
                    // type the cast needs.
                    var stored = ((BaseGroupAssignmentModel[])await vm.InvokeAsync(objectId, "Read")).Single(m => m.Id == doc.Models[0].Id);
                    // Wraps the stored model in a fresh fields tab so the value reads back through
                    // the same field formatting it was written with, e.g. the schedule's Type must
                    // read back "RealTime".
                    Assert.Equal(value, Field(new ModelFieldsTabViewModel(null, new[] { stored }), field).Value);
                }

                // The group is stored through UpdateModel, not a document; its node is then found
                // among the hosts list's children by id.
                var group = new HostGroupViewModel(vm.HostVMs) { Name = NewName("Group") };
                await vm.UpdateModel(group.Model);
                created.Add((MainViewModel.GROUPS_OBJECT_ID, group.Id));
                var groupNode = vm.HostVMs.Children.OfType<GroupViewModel>().Single(g => g.Id == group.Id);
                // ViewDetail opens the group's properties document, whose single tab's Name is
                // changed and saved.
                groupNode.ViewDetail();
                var groupDoc = vm.DocumentVMs.OfType<PropertiesTabsDocViewModel>().Single();
                var renamed = NewName("Group");
                Field(groupDoc.TabVMs.Single(), nameof(GroupModel.Name)).Value = renamed;
                await vm.Save(groupDoc);
                Assert.Equal(renamed, ((GroupModel[])await vm.InvokeAsync(MainViewModel.GROUPS_OBJECT_ID, "Read")).Single(g => g.Id == group.Id).Name);
            }
            finally
            {
                // Deletes each recorded object through its own object id, in creation order.
                foreach (var (objectId, id) in created)
                    await vm.InvokeAsync(objectId, "Delete", id);
                await vm.CloseAsync();
            }
        }

        /// <summary>A save the service refuses (a name in use) gives its error and leaves the document unsaved.</summary>
        [Fact]
        public async Task Save_ANameInUseGivesTheServicesError()
        {
            var vm = await fixture.SignIn();
            KeyValueModel first = null;
            try
            {
                // The first key value is stored directly, so the node below asks for a name
                // already in use.
                first = (KeyValueModel)await vm.InvokeAsync(KeyValuesViewModel.OBJECT_ID, "Create", new KeyValueModel { Name = NewName("Key") });
                // A new node whose model reuses the stored name.
                var node = new KeyValueTreeViewModel(vm.KeyValueVMs, new KeyValueModel { Name = first.Name }, true);
                vm.ViewDoc(node);
                var doc = (PropertiesDocViewModel)vm.DocumentVMs.Single(d => d.Node == node);
                // ThrowsAnyAsync accepts any exception type; the message must carry the service's
                // name-in-use text.
                var error = await Assert.ThrowsAnyAsync<Exception>(() => vm.Save(doc));
                Assert.Contains(Resources.ERROR_NAME_IN_USE, error.Message);
                // WindowClosing still returns a prompt, so the refused save left the document
                // marked unsaved.
                Assert.NotNull(vm.WindowClosing(doc));
            }
            finally
            {
                // Only the directly created key value exists to delete; the refused one was never
                // stored.
                if (first != null)
                    await vm.InvokeAsync(KeyValuesViewModel.OBJECT_ID, "Delete", first.Id);
                await vm.CloseAsync();
            }
        }
    }
}
