using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Protocols;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The explorer's commands that store objects and their links through the service's objects
    /// (create, assign to groups, hosts to templates and reports, paste), the save-as event and the
    /// SSH shell.
    /// Each reads the explorer again afterwards, so the tree shows the service's state.
    /// </summary>
    public partial class MainViewModel
    {
        public const string MONITOR_HIERARCHYS_OBJECT_ID = "0A6315DAEE064393AD13A122E255F4CE";

        /// <summary>The user interface's context (captured at start): events from the service are posted to it.</summary>
        public SynchronizationContext Context { get; } = SynchronizationContext.Current ?? new SynchronizationContext();

        /// <summary>Every node of the explorer's roots, depth first.</summary>
        public IEnumerable<TreeNodeViewModel> ExplorerNodes => Roots.Cast<TreeNodeViewModel>().SelectMany(Descendants);

        private static IEnumerable<TreeNodeViewModel> Descendants(TreeNodeViewModel node)
        {
            yield return node;
            foreach (var child in node.Children)
                foreach (var descendant in Descendants(child))
                    yield return descendant;
        }

        /// <summary>
        /// Stores a new object through the service object of its kind (a group through the groups
        /// object) and returns it as stored, with its id.
        /// </summary>
        public async Task<T> CreateModel<T>(T model) where T : BaseModel
        {
            if (model is GroupModel group)
            {
                await UpdateModel(group);
                return model;
            }
            var root = Roots.First(r => r.GetType().BaseType.GetGenericArguments()[0] == typeof(T));
            var created = (T)await InvokeAsync(root.ObjectId, "Create", model);
            await LoadExplorerAsync();
            return created;
        }

        public async Task AssignHostsToTemplate(TemplateViewModel templateVM, IEnumerable<HostViewModel> hostVMs, bool link)
        {
            await InvokeAsync(HostsViewModel.OBJECT_ID, "AssignHostsToTemplate", templateVM.Id, hostVMs.Select(h => h.Id).ToArray(), link);
            await LoadExplorerAsync();
        }

        /// <summary>Assigns each template to the host (link or not, a host keeps its other templates).</summary>
        public async Task AssignTemplatesToHost(HostViewModel hostVM, IEnumerable<TemplateViewModel> templateVMs, bool link)
        {
            foreach (var templateVM in templateVMs)
                await InvokeAsync(HostsViewModel.OBJECT_ID, "AssignTemplateToHost", hostVM.Id, templateVM.Id);
            await LoadExplorerAsync();
        }

        public async Task AssignReportsToHost(HostViewModel hostVM, IEnumerable<ReportViewModel> reportVMs, bool link)
        {
            foreach (var reportVM in reportVMs)
                await InvokeAsync(HostsViewModel.OBJECT_ID, "AssignReportToHost", hostVM.Id, reportVM.Id);
            await LoadExplorerAsync();
        }

        public async Task AssignHostsToReport(ReportViewModel reportVM, IEnumerable<HostViewModel> hostVMs)
        {
            foreach (var hostVM in hostVMs)
                await InvokeAsync(HostsViewModel.OBJECT_ID, "AssignReportToHost", hostVM.Id, reportVM.Id);
            await LoadExplorerAsync();
        }

        /// <summary>Copies the host's templates and reports to each of the other hosts.</summary>
        public async Task AssignObjectsToHosts(HostViewModel sourceVM, IEnumerable<HostViewModel> hostVMs)
        {
            var templateLinks = (AssignmentsModel)await InvokeAsync(HostsViewModel.OBJECT_ID, "ReadHostTemplateLinks");
            var reportLinks = (AssignmentsModel)await InvokeAsync(HostsViewModel.OBJECT_ID, "ReadHostReportLinks");
            foreach (var hostVM in hostVMs.Where(h => h.Id != sourceVM.Id))
            {
                foreach (var templateId in LinkedIds(templateLinks, sourceVM.Id))
                    await InvokeAsync(HostsViewModel.OBJECT_ID, "AssignTemplateToHost", hostVM.Id, templateId);
                foreach (var reportId in LinkedIds(reportLinks, sourceVM.Id))
                    await InvokeAsync(HostsViewModel.OBJECT_ID, "AssignReportToHost", hostVM.Id, reportId);
            }
            await LoadExplorerAsync();
        }

        private static IEnumerable<uint> LinkedIds(AssignmentsModel links, uint hostId)
        {
            return links != null && links.Links.TryGetValue(hostId, out var ids) ? ids : Enumerable.Empty<uint>();
        }

        public Task AssignHostToTemplate(TemplateModel templateModel, HostModel hostModel)
        {
            return AssignAndReload(HostsViewModel.OBJECT_ID, "AssignTemplateToHost", hostModel.Id, templateModel.Id);
        }

        public Task AssignHostToReport(ReportModel reportModel, HostModel hostModel)
        {
            return AssignAndReload(HostsViewModel.OBJECT_ID, "AssignReportToHost", hostModel.Id, reportModel.Id);
        }

        public Task AssignHostToReport(ReportViewModel reportVM, HostModel hostModel)
        {
            return AssignHostToReport(reportVM.Model, hostModel);
        }

        public async Task AssignHostsToTemplateGroup(uint templateGroupId, IEnumerable<HostViewModel> hostVMs, bool link)
        {
            foreach (var hostVM in hostVMs)
                await InvokeAsync(HostsViewModel.OBJECT_ID, "AssignHostToTemplateGroup", templateGroupId, hostVM.Id, link);
            await LoadExplorerAsync();
        }

        public async Task AssignHostsToReportGroup(uint reportGroupId, IEnumerable<HostViewModel> hostVMs, bool link)
        {
            foreach (var hostVM in hostVMs)
                await InvokeAsync(HostsViewModel.OBJECT_ID, "AssignHostToReportGroup", reportGroupId, hostVM.Id, link);
            await LoadExplorerAsync();
        }

        public async Task AssignTemplatesToHostGroup(uint hostGroupId, IEnumerable<TemplateViewModel> templateVMs, bool link)
        {
            foreach (var templateVM in templateVMs)
                await InvokeAsync(TemplatesViewModel.OBJECT_ID, "AssignHostGroupsToTemplate", templateVM.Id, new[] { hostGroupId }, link);
            await LoadExplorerAsync();
        }

        public async Task AssignReportsToHostGroup(uint hostGroupId, IEnumerable<ReportViewModel> reportVMs, bool link)
        {
            foreach (var reportVM in reportVMs)
                await InvokeAsync(ReportsViewModel.OBJECT_ID, "AssignHostGroupsToReport", reportVM.Id, new[] { hostGroupId }, link);
            await LoadExplorerAsync();
        }

        /// <summary>Puts the monitor (the host's template) into a group of the monitor hierarchy.</summary>
        public Task AssignMonitorToMonitoryHierarchyGroup(HostModel hostModel, TemplateModel templateModel, uint groupId)
        {
            return AssignAndReload(MONITOR_HIERARCHYS_OBJECT_ID, "Assign", hostModel.Id, templateModel.Id, groupId);
        }

        /// <summary>
        /// Links a host group to a monitor hierarchy or log repository group: the target group
        /// becomes the host group's parent, so the host group's hosts show under it.
        /// </summary>
        public async Task AssignHostGroupToTargetGroup(GroupViewModel hostGroup, GroupViewModel targetGroup)
        {
            var model = new GroupModel(hostGroup.Model, false) { ParentId = targetGroup.Id };
            await UpdateModel(model);
        }

        /// <summary>
        /// Pastes a copied object onto a node: onto a group or a root it is assigned to that group
        /// (the root stands for "no group"); onto an object of its kind, to that object's group.
        /// Link keeps its other groups, otherwise it is moved. Anything else on the clipboard does
        /// nothing.
        /// </summary>
        public async Task AssignLastNodes(object target, object data, bool link)
        {
            if (!(data is BaseGroupAssignmentModel model) || !(target is TreeNodeViewModel node))
                return;
            var group = node is GroupViewModel || node is IObjectViewModels ? node : node.Parent;
            var root = (IObjectViewModels)node.Root;
            await InvokeAsync(root.ObjectId, "AssignToGroup", model.Id, group?.Id ?? 0u, link);
            await LoadExplorerAsync();
        }

        private async Task AssignAndReload(string objectId, string method, params object[] args)
        {
            await InvokeAsync(objectId, method, args);
            await LoadExplorerAsync();
        }

        #region Save as

        /// <summary>Listens to the reports object's save-as event; returns the subscription's id.</summary>
        public Task<uint> SubscribeToSaveAs(Action<ObjectInterfaceDefinition, Event, object[]> handler)
        {
            return roap.SubscribeAsync(objects[ReportsViewModel.OBJECT_ID], "SaveAs", handler);
        }

        public Task UnSubscribeFromSaveAs(uint subscriptionId)
        {
            return roap.UnSubscribeFromEventAsync(objects[ReportsViewModel.OBJECT_ID], subscriptionId);
        }

        /// <summary>Stops the service's work on a save-as request.</summary>
        public Task CancelSaveAsSummaryReport(int taskId)
        {
            return InvokeAsync(ReportsViewModel.OBJECT_ID, "CancelSaveAsSummaryReport", taskId);
        }

        #endregion

        #region SSH shell

        /// <summary>The service's SSH shell object: shells on hosts through their SSH monitor templates.</summary>
        public const string SSH_SHELL_OBJECT_ID = "0100DF8D756040919484856D413A365A";

        /// <summary>
        /// Opens a shell on the host with the SSH monitor template's terminal settings: subscribes to the
        /// shell object's output event, whose subscription id the shell is opened with, so the handler gets
        /// (subscription id, output). Returns the subscription's id.
        /// </summary>
        public async Task<uint> SubscribeToSshShell(HostModel host, TemplateModel template, Action<ObjectInterfaceDefinition, Event, object[]> handler)
        {
            var subscriptionId = await roap.SubscribeAsync(objects[SSH_SHELL_OBJECT_ID], "SshResponseEvent", handler);
            await InvokeAsync(SSH_SHELL_OBJECT_ID, "SubscribeToShell", subscriptionId, host.Id, template.Id);
            return subscriptionId;
        }

        /// <summary>Closes the shell and ends its output event; nothing to do once disconnected.</summary>
        public async Task UnsubscribeFromSshShell(uint subscriptionId)
        {
            if (roap == null || !objects.ContainsKey(SSH_SHELL_OBJECT_ID))
                return;
            await InvokeAsync(SSH_SHELL_OBJECT_ID, "UnSubscribeFromShell", subscriptionId);
            await roap.UnSubscribeFromEventAsync(objects[SSH_SHELL_OBJECT_ID], subscriptionId);
        }

        /// <summary>Writes a line (a command, or the answer to a prompt) to the shell.</summary>
        public Task SshShellWriteLine(uint subscriptionId, string line)
        {
            return InvokeAsync(SSH_SHELL_OBJECT_ID, "WriteLine", subscriptionId, line);
        }

        #endregion
    }
}
