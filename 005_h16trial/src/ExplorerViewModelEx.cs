using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GongSolutions.Wpf.DragDrop;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Drop target for the explorer tree. Which source and target pairs may be dropped is decided
    /// by the dragTypes table, matched on exact runtime types.
    /// </summary>
    public class ExplorerViewModelEx: ExplorerViewModel, IDropTarget
    {
        #region Constructors

        public ExplorerViewModelEx() : base()
        {
        }

        ~ExplorerViewModelEx()
        {
        }

        #endregion

        #region Drag types

        /// <summary>
        /// The source and target types a drop accepts: for each kind, a group onto a group or the
        /// root, and an object onto its root or a group; then hosts with templates and reports
        /// (and their groups), host groups with monitor hierarchy groups, hosts and templates onto
        /// monitor hierarchy groups, and a host onto the log repository hosts.
        /// </summary>
        private static readonly Type[][] dragTypes = new[]
        {
            new[] { typeof(HostViewModel), typeof(HostsViewModel), typeof(HostGroupViewModel) },
            new[] { typeof(TemplateViewModel), typeof(TemplatesViewModel), typeof(TemplateGroupViewModel) },
            new[] { typeof(ReportViewModel), typeof(ReportsViewModel), typeof(ReportGroupViewModel) },
            new[] { typeof(FilterViewModel), typeof(FiltersViewModel), typeof(FilterGroupViewModel) },
            new[] { typeof(ActionViewModel), typeof(ActionsViewModel), typeof(ActionGroupViewModel) },
            new[] { typeof(ScheduleViewModel), typeof(SchedulesViewModel), typeof(ScheduleGroupViewModel) },
            new[] { typeof(KeyValueTreeViewModel), typeof(KeyValuesViewModel), typeof(KeyValueGroupViewModel) },
            new[] { typeof(DataProviderViewModel), typeof(DataProvidersViewModel), typeof(DataProviderGroupViewModel) },
            new[] { typeof(DirectoryServiceViewModel), typeof(DirectoryServicesViewModel), typeof(DirectoryServiceGroupViewModel) },
            new[] { typeof(AutoConfigViewModel), typeof(AutoConfigsViewModel), typeof(AutoConfigGroupViewModel) },
        }.SelectMany(k => new[]
        {
            new[] { k[2], k[2] }, new[] { k[2], k[1] }, new[] { k[0], k[1] }, new[] { k[0], k[2] }
        }).Concat(new[]
        {
            new[] { typeof(TemplateViewModel), typeof(HostViewModel) }, new[] { typeof(HostViewModel), typeof(TemplateViewModel) },
            new[] { typeof(ReportViewModel), typeof(HostViewModel) }, new[] { typeof(HostViewModel), typeof(ReportViewModel) },
            new[] { typeof(TemplateGroupViewModel), typeof(HostViewModel) }, new[] { typeof(HostViewModel), typeof(TemplateGroupViewModel) }, new[] { typeof(HostViewModel), typeof(TemplatesViewModel) },
            new[] { typeof(ReportGroupViewModel), typeof(HostViewModel) }, new[] { typeof(HostViewModel), typeof(ReportGroupViewModel) }, new[] { typeof(HostViewModel), typeof(ReportsViewModel) },
            new[] { typeof(HostGroupViewModel), typeof(TemplateViewModel) }, new[] { typeof(TemplateViewModel), typeof(HostGroupViewModel) }, new[] { typeof(TemplateViewModel), typeof(HostsViewModel) },
            new[] { typeof(HostGroupViewModel), typeof(ReportViewModel) }, new[] { typeof(ReportViewModel), typeof(HostGroupViewModel) }, new[] { typeof(ReportViewModel), typeof(HostsViewModel) },
            new[] { typeof(HostGroupViewModel), typeof(MonitorHierarchyGroupViewModel) }, new[] { typeof(MonitorHierarchyGroupViewModel), typeof(HostGroupViewModel) },
            new[] { typeof(HostViewModel), typeof(MonitorHierarchyGroupViewModel) }, new[] { typeof(TemplateViewModel), typeof(MonitorHierarchyGroupViewModel) },
            new[] { typeof(HostViewModel), typeof(LogRepositoryHostsViewModel) },
        }).ToArray();

        #endregion

        #region IDropTarget methods

        /// <summary>
        /// Effects and adorner are set only for supported pairs, so any other pair shows no drop
        /// feedback.
        /// </summary>
        public void DragOver(IDropInfo dropInfo)
        {
            TreeNodeViewModel sourceItem = dropInfo.Data as TreeNodeViewModel;
            TreeNodeViewModel targetItem = dropInfo.TargetItem as TreeNodeViewModel;

            if ((sourceItem != null) && (targetItem != null) && IsDragSupported(sourceItem, targetItem))
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                dropInfo.Effects = DragDropEffects.Move;
            }
        }

        public void Drop(IDropInfo dropInfo)
        {
            try
            {
                TreeNodeViewModel sourceItem = dropInfo.Data as TreeNodeViewModel;
                TreeNodeViewModel targetItem = dropInfo.TargetItem as TreeNodeViewModel;

                // This repeats the DragOver check because Drop can still be called with a pair
                // that DragOver did not accept. IsDragSupported also rejects nulls, so the Root
                // comparison below never sees a null item.
                if (IsDragSupported(sourceItem, targetItem))
                {
                    // Group-on-group drops and drops across different roots run through the async
                    // handler below. Everything else goes to the shared Commands handler.
                    if (((sourceItem is GroupViewModel) && (targetItem is GroupViewModel)) ||
                        (sourceItem.Root != targetItem.Root))
                    {
                        // Fire-and-forget means Drop returns before the update finishes.
                        // Exceptions from that work are caught and displayed inside OnDragDropped,
                        // not by the catch here.
                        new AsyncCommand<IDropInfo>(x => DropAsync(x)).FireAndForget(dropInfo);
                    }
                    else
                    {
                        Commands.OnDragDrop(dropInfo);
                    }
                }
            }
            catch(Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private async Task DropAsync(IDropInfo dropInfo)
        {
            await OnDragDropped(dropInfo);
        }

        /// <summary>
        /// Takes the sender as object so it can also be called with other senders. A sender that is
        /// not an IDropInfo, or an unsupported pair, is ignored without error. The blocks below are
        /// independent ifs, not else-ifs, so one drop can run several handlers in order. Only the
        /// same-type group move returns early.
        /// </summary>
        public async Task OnDragDropped(object sender, bool link = false)
        {
            try
            {
                if (!(sender is IDropInfo dropInfo))
                {
                    return;
                }

                TreeNodeViewModel sourceItem = dropInfo.Data as TreeNodeViewModel;
                TreeNodeViewModel targetItem = dropInfo.TargetItem as TreeNodeViewModel;

                if (!IsDragSupported(sourceItem, targetItem))
                {
                    return;
                }

                // The target is expanded and selected before any await, so it is already visible
                // when the update lands.
                targetItem.IsExpanded = true;
                targetItem.IsSelected = true;

                // Change group parent

                if ((sourceItem is GroupViewModel) && (targetItem is GroupViewModel))
                {
                    GroupViewModel sourceItemGroup = (GroupViewModel)sourceItem;
                    GroupViewModel targetGroup = (GroupViewModel)targetItem;

                    // Only groups of the same explorer type are re-parented. Groups of different
                    // types fall through to the host group and hierarchy linking further down.
                    if (sourceItemGroup.Model.Type == targetGroup.Model.Type)
                    {
                        // Builds a new model from the source group with ParentId set to the target
                        // group, rather than editing the bound model in place. The change then
                        // reaches the view model through UpdateModel.
                        GroupModel model = new GroupModel(sourceItemGroup.Model, false)
                        {
                            ParentId = targetGroup.Model.Id
                        };
                        await MainViewModel.Instance.UpdateModel(model);
                        // Return here so a re-parented group is not also passed to the assignment
                        // handlers below, which would match the same group pair.
                        return;
                    }
                }

                // Assign/Unassign host to host group

                if ((sourceItem is HostGroupViewModel) || (sourceItem is HostViewModel))
                {
                    // Each generic call pairs an object model and view model with its root view
                    // model and group view model. A source of another kind fails the type tests
                    // inside and does nothing.
                    await OnDragDrop<HostModel, HostViewModel, HostsViewModel, HostGroupViewModel>(dropInfo, link);
                }

                // Assign/Unassign template to template group

                if ((sourceItem is TemplateGroupViewModel) || (sourceItem is TemplateViewModel))
                {
                    await OnDragDrop<TemplateModel, TemplateViewModel, TemplatesViewModel, TemplateGroupViewModel>(dropInfo, link);
                }

                // Assign/Unassign report to report group

                if ((sourceItem is ReportGroupViewModel) || (sourceItem is ReportViewModel))
                {
                    await OnDragDrop<ReportModel, ReportViewModel, ReportsViewModel, ReportGroupViewModel>(dropInfo, link);
                }

                // Assign/Unassign filter to filter group

                if ((sourceItem is FilterGroupViewModel) || (sourceItem is FilterViewModel))
                {
                    await OnDragDrop<FilterModel, FilterViewModel, FiltersViewModel, FilterGroupViewModel>(dropInfo, link);
                }

                // Assign/Unassign action to action group

                if ((sourceItem is ActionGroupViewModel) || (sourceItem is ActionViewModel))
                {
                    await OnDragDrop<ActionModel, ActionViewModel, ActionsViewModel, ActionGroupViewModel>(dropInfo, link);
                }

                // Assign/Unassign schedule to schedule group

                if ((sourceItem is ScheduleGroupViewModel) || (sourceItem is ScheduleViewModel))
                {
                    await OnDragDrop<ScheduleModel, ScheduleViewModel, SchedulesViewModel, ScheduleGroupViewModel>(dropInfo, link);
                }

                // Assign/Unassign key values to key value group

                if ((sourceItem is KeyValueGroupViewModel) || (sourceItem is KeyValueTreeViewModel))
                {
                    await OnDragDrop<KeyValueModel, KeyValueTreeViewModel, KeyValuesViewModel, KeyValueGroupViewModel>(dropInfo, link);
                }

                // Assign/Unassign data provider to data provider group

                if ((sourceItem is DataProviderGroupViewModel) || (sourceItem is DataProviderViewModel))
                {
                    await OnDragDrop<DataProviderModel, DataProviderViewModel, DataProvidersViewModel, DataProviderGroupViewModel>(dropInfo, link);
                }

                // Assign/Unassign directory service to directory service group

                if ((sourceItem is DirectoryServiceGroupViewModel) || (sourceItem is DirectoryServiceViewModel))
                {
                    await OnDragDrop<DirectoryServiceModel, DirectoryServiceViewModel, DirectoryServicesViewModel, DirectoryServiceGroupViewModel>(dropInfo, link);
                }

                // Assign/Unassign autoconfig to autoconfig group

                if ((sourceItem is AutoConfigGroupViewModel) || (sourceItem is AutoConfigViewModel))
                {
                    await OnDragDrop<AutoConfigModel, AutoConfigViewModel, AutoConfigsViewModel, AutoConfigGroupViewModel>(dropInfo, link);
                }

                // Assign/Unassign monitor to monitor hieararchy group

                if ((sourceItem is MonitorHierarchyGroupViewModel) || (sourceItem is MonitorHierarchyViewModel))
                {
                    await OnDragDrop<MonitorHierarchyModel, MonitorHierarchyViewModel, MonitorHierarchysViewModel, MonitorHierarchyGroupViewModel>(dropInfo, link);
                }

                // Assign/Unassign hosts to template

                if ((sourceItem is TemplateViewModel) && (targetItem is HostViewModel))
                {
                    await MainViewModel.Instance.AssignHostsToTemplate((TemplateViewModel)sourceItem,
                        new HostViewModel[] { (HostViewModel)targetItem }, link);
                }

                if ((sourceItem is HostViewModel) && (targetItem is TemplateViewModel))
                {
                    await MainViewModel.Instance.AssignTemplatesToHost((HostViewModel)sourceItem,
                        new TemplateViewModel[] { (TemplateViewModel)targetItem }, link);
                }

                // Assign/Unassign hosts to report

                if ((sourceItem is ReportViewModel) && (targetItem is HostViewModel))
                {
                    await MainViewModel.Instance.AssignReportsToHost((HostViewModel)targetItem,
                        new ReportViewModel[] { (ReportViewModel)sourceItem }, true);
                }

                if ((sourceItem is HostViewModel) && (targetItem is ReportViewModel))
                {
                    await MainViewModel.Instance.AssignHostsToReport((ReportViewModel)targetItem,
                        new HostViewModel[] { (HostViewModel)sourceItem });
                }

                // Assign/Unassign hosts to template group

                if ((sourceItem is TemplateGroupViewModel) && (targetItem is HostViewModel))
                {
                    // When a group is dragged onto a single object, the group's Id comes from the
                    // source. When the direction is reversed, it comes from the target. The object
                    // is always wrapped in a one-element array.
                    await MainViewModel.Instance.AssignHostsToTemplateGroup(sourceItem.Id,
                        new HostViewModel[] { (HostViewModel)targetItem }, true);
                }

                if ((sourceItem is HostViewModel) && (targetItem is TemplateGroupViewModel))
                {
                    await MainViewModel.Instance.AssignHostsToTemplateGroup(targetItem.Id,
                        new HostViewModel[] { (HostViewModel)sourceItem }, link);
                }

                // A host dropped on the templates root uses that root's Id as the group Id.
                if ((sourceItem is HostViewModel) && (targetItem is TemplatesViewModel))
                {
                    await MainViewModel.Instance.AssignHostsToTemplateGroup(targetItem.Id,
                        new HostViewModel[] { (HostViewModel)sourceItem }, true);
                }

                // Assign/Unassign hosts to report group

                if ((sourceItem is ReportGroupViewModel) && (targetItem is HostViewModel))
                {
                    await MainViewModel.Instance.AssignHostsToReportGroup(sourceItem.Id,
                        new HostViewModel[] { (HostViewModel)targetItem }, true);
                }

                if ((sourceItem is HostViewModel) && (targetItem is ReportGroupViewModel))
                {
                    await MainViewModel.Instance.AssignHostsToReportGroup(targetItem.Id,
                        new HostViewModel[] { (HostViewModel)sourceItem }, link);
                }

                if ((sourceItem is HostViewModel) && (targetItem is ReportsViewModel))
                {
                    await MainViewModel.Instance.AssignHostsToReportGroup(targetItem.Id,
                        new HostViewModel[] { (HostViewModel)sourceItem }, true);
                }

                // Assign/Unassign templates to host group

                if ((sourceItem is HostGroupViewModel) && (targetItem is TemplateViewModel))
                {
                    await MainViewModel.Instance.AssignTemplatesToHostGroup(sourceItem.Id,
                        new TemplateViewModel[] { (TemplateViewModel)targetItem }, true);
                }

                if ((sourceItem is TemplateViewModel) && (targetItem is HostGroupViewModel))
                {
                    await MainViewModel.Instance.AssignTemplatesToHostGroup(targetItem.Id,
                        new TemplateViewModel[] { (TemplateViewModel)sourceItem }, true);
                }

                if ((sourceItem is TemplateViewModel) && (targetItem is HostsViewModel))
                {
                    await MainViewModel.Instance.AssignTemplatesToHostGroup(targetItem.Id,
                        new TemplateViewModel[] { (TemplateViewModel)sourceItem }, true);
                }

                // Assign/Unassign reports to host group

                if ((sourceItem is HostGroupViewModel) && (targetItem is ReportViewModel))
                {
                    await MainViewModel.Instance.AssignReportsToHostGroup(sourceItem.Id,
                        new ReportViewModel[] { (ReportViewModel)targetItem }, true);
                }

                if ((sourceItem is ReportViewModel) && (targetItem is HostGroupViewModel))
                {
                    await MainViewModel.Instance.AssignReportsToHostGroup(targetItem.Id,
                        new ReportViewModel[] { (ReportViewModel)sourceItem }, true);
                }

                if ((sourceItem is ReportViewModel) && (targetItem is HostsViewModel))
                {
                    await MainViewModel.Instance.AssignReportsToHostGroup(targetItem.Id,
                        new ReportViewModel[] { (ReportViewModel)sourceItem }, true);
                }

                // Assign/unassign group

                if ((sourceItem is GroupViewModel) && (targetItem is GroupViewModel))
                {
                    GroupViewModel sourceItemGroup = (GroupViewModel)sourceItem;
                    GroupViewModel targetGroup = (GroupViewModel)targetItem;

                    // AssignHostGroupToTargetGroup always takes the host group first. The
                    // arguments are swapped when the drag starts from the other group, so both
                    // drag directions give the same link.
                    switch (sourceItemGroup.Model.Type)
                    {
                        case ExplorerObjectTypes.HostGroups:
                            if (targetGroup.Model.Type == ExplorerObjectTypes.MonitorHierarchyGroups)
                            {
                                await MainViewModel.Instance.AssignHostGroupToTargetGroup(sourceItemGroup, targetGroup);
                            }
                            break;

                        case ExplorerObjectTypes.MonitorHierarchyGroups:
                            if (targetGroup.Model.Type == ExplorerObjectTypes.HostGroups)
                            {
                                await MainViewModel.Instance.AssignHostGroupToTargetGroup(targetGroup, sourceItemGroup);
                            }
                            break;
                    }
                }

                if ((sourceItem is GroupViewModel) && (targetItem is GroupViewModel))
                {
                    GroupViewModel sourceItemGroup = (GroupViewModel)sourceItem;
                    GroupViewModel targetGroup = (GroupViewModel)targetItem;

                    switch (sourceItemGroup.Model.Type)
                    {
                        case ExplorerObjectTypes.HostGroups:
                            if (targetGroup.Model.Type == ExplorerObjectTypes.LogRepositoryHostGroups)
                            {
                                await MainViewModel.Instance.AssignHostGroupToTargetGroup(sourceItemGroup, targetGroup);
                            }
                            break;

                        case ExplorerObjectTypes.LogRepositoryHostGroups:
                            if (targetGroup.Model.Type == ExplorerObjectTypes.HostGroups)
                            {
                                await MainViewModel.Instance.AssignHostGroupToTargetGroup(targetGroup, sourceItemGroup);
                            }
                            break;
                    }
                }

                // Assign/Unassign hosts/templates to monitor hieararchy group

                if (sourceItem is HostViewModel hostVM && targetItem is MonitorHierarchyGroupViewModel)
                {
                    // A host marked as a monitor is linked once with its own Template. Otherwise
                    // one link is made for each template found among its children. A host with no
                    // template children adds nothing.
                    if (hostVM.IsMonitor)
                    {
                        await MainViewModel.Instance.AssignMonitorToMonitoryHierarchyGroup(hostVM.Model, hostVM.Template, targetItem.Id);
                    }
                    else
                    {
                        foreach (TreeNodeViewModel item in hostVM.Children)
                        {
                            if (item is TemplateViewModel templateVM_)
                            {
                                await MainViewModel.Instance.AssignMonitorToMonitoryHierarchyGroup(hostVM.Model, templateVM_.Model, targetItem.Id);
                            }
                        }
                    }
                }

                if (sourceItem is TemplateViewModel templateVM && targetItem is MonitorHierarchyGroupViewModel)
                {
                    // This mirrors the host case. A monitor template uses its Host, otherwise each
                    // host child of the template is linked.
                    if (templateVM.IsMonitor)
                    {
                        await MainViewModel.Instance.AssignMonitorToMonitoryHierarchyGroup(templateVM.Host, templateVM.Model, targetItem.Id);
                    }
                    else
                    {
                        foreach (TreeNodeViewModel item in templateVM.Children)
                        {
                            if (item is HostViewModel hostVM_)
                            {
                                await MainViewModel.Instance.AssignMonitorToMonitoryHierarchyGroup(hostVM_.Model, templateVM.Model, targetItem.Id);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Generic assignment for one object kind. OM is the model, OVM the object view model, ROVM
        /// the root of that kind and GVM its group view model. The checks use the exact generic
        /// types, so a source or target of another kind matches none of them.
        /// </summary>
        private async Task OnDragDrop<OM, OVM, ROVM, GVM>(
            IDropInfo dropInfo,
            bool link) where OM : BaseGroupAssignmentModel where OVM : BaseGroupAssigmentViewModel<OM> where ROVM : BaseGroupAssigmentsViewModel<OM, OVM, GVM> where GVM : GroupViewModel
        {
            TreeNodeViewModel sourceItem = dropInfo.Data as TreeNodeViewModel;
            TreeNodeViewModel targetItem = dropInfo.TargetItem as TreeNodeViewModel;

            // Root group (move to unassigned hosts)

            if ((sourceItem is GVM) && (targetItem is ROVM))
            {
                // ParentId 0 puts the group at the top level under the root it was dropped on.
                GroupModel model = new GroupModel(((GVM)sourceItem).Model, false)
                {
                    ParentId = 0
                };
                await MainViewModel.Instance.UpdateModel(model);
            }

            // Assign/Unassign to belonging group

            if ((sourceItem is OVM) && (targetItem is ROVM))
            {
                OVM sourceItemGroupAssignment = (OVM)sourceItem;
                ROVM targetRootGroup = (ROVM)targetItem;
                // Dropping an object on its root passes the root itself as the group. Dropping on
                // a group, below, passes that group.
                await MainViewModel.Instance.AssignObjectToGroup<OM>(sourceItemGroupAssignment.Model, targetRootGroup, link);
            }

            // Assign/Unassign to target group

            if ((sourceItem is OVM) && (targetItem is GVM))
            {
                OVM sourceItemGroupAssignment = (OVM)sourceItem;
                GVM targetGroup = (GVM)targetItem;
                await MainViewModel.Instance.AssignObjectToGroup<OM>(sourceItemGroupAssignment.Model, targetGroup, link);
            }

            // Move host from selected host group to unassigned hosts

            if ((sourceItem is HostViewModel) && (targetItem is LogRepositoryHostsViewModel))
            {
                HostViewModel hostVM = (HostViewModel)sourceItem;
                LogRepositoryHostsViewModel root = (LogRepositoryHostsViewModel)targetItem;
                // A host dropped on the log repository hosts root is assigned against a
                // HostGroupViewModel built from null.
                await MainViewModel.Instance.AssignObjectToGroup<HostModel>(hostVM.Model, new HostGroupViewModel(null), link);
            }
        }

        /// <summary>
        /// Returns true only when the exact runtime types of source and target appear as a pair in
        /// dragTypes: element 0 is the source type, element 1 the target type. Subclasses do not
        /// match, so every concrete type needs its own entry. Dropping an item onto itself is
        /// always rejected.
        /// </summary>
        private bool IsDragSupported(TreeNodeViewModel source, TreeNodeViewModel target)
        {
            if ((source == null) || (target == null))
            {
                return false;
            }

            if (source == target)
            {
                return false;
            }

            foreach (Type[] dragType in dragTypes)
            {
                if ((dragType[0] == source.GetType()) && (dragType[1] == target.GetType()))
                {
                    return true;
                }
            }

            return false;
        }

        public void DragEnter(IDropInfo dropInfo)
        {
        }

        public void DragLeave(IDropInfo dropInfo)
        {
        }

        #endregion
    }
}
