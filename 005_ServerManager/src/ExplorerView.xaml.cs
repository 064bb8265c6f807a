/*
 * Code-behind for a WPF tree view of explorer nodes, connecting its mouse, keyboard, clipboard and
 * drag-drop gestures to the view models. While loaded it publishes its own methods as delegates on
 * the static Commands hub, and clears several of them again on unload. Copy writes the selected
 * node's model to the clipboard under its model type's full name. The ShowXPaste checks and
 * PasteAsync read the clipboard back under that same name. A drop stores its payload and opens a
 * context menu, and the menu's link or move handler consumes that payload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ServerManagerLibrary;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ServerManager
{
    public partial class ExplorerView : UserControl
    {
        public ExplorerView()
        {
            InitializeComponent();

            // The hub delegates are set on Loaded rather than in the constructor, so they reach
            // this control only while it is in the visual tree.
            Loaded += ExplorerView_Loaded;
            Unloaded += ExplorerView_Unloaded;
            
            // Preview handlers run before the TreeView's own handling, so selection and focus can
            // be adjusted before the default behaviour sees the click or key.
            tvw.PreviewMouseLeftButtonDown += Tvw_PreviewMouseLeftButtonDown;
            tvw.PreviewMouseRightButtonDown += Tvw_PreviewMouseRightButtonDown;
            tvw.KeyDown += Tvw_KeyDown;

            // Ctrl+M opens the merge view for the selected node, and Ctrl+L pastes the clipboard
            // contents as a link rather than a copy.
            InputBindings.Add(new KeyBinding(new Command(Merge), Key.M, ModifierKeys.Control));
            InputBindings.Add(new KeyBinding(new Command(Link), Key.L, ModifierKeys.Control));
        }

        void ExplorerView_Loaded(object sender, RoutedEventArgs e)
        {
            // Other code invokes these through Commands, so each call lands on whichever
            // ExplorerView most recently loaded.
            Commands.OnDragDrop = new Action<object>(OnDragDrop);

            Commands.SetFocusToExplorerTreeView = new Action<object,bool>(SetFocusToExplorerTreeView);

            Commands.CopyExplorerViewItem = new Action<object>(Copy);
            Commands.ShowHostPasteCommand = new Func<object, bool>(ShowHostPaste);
            Commands.ShowTemplatePasteCommand = new Func<object, bool>(ShowTemplatePaste);
            Commands.ShowReportPasteCommand = new Func<object, bool>(ShowReportPaste);
            Commands.ShowAutoConfigPasteCommand = new Func<object, bool>(ShowAutoConfigPaste);
            Commands.ShowFilterPasteCommand = new Func<object, bool>(ShowFilterPaste);
            Commands.ShowActionPasteCommand = new Func<object, bool>(ShowActionPaste);
            Commands.ShowSchedulePasteCommand = new Func<object, bool>(ShowSchedulePaste);
            Commands.ShowKeyValuePasteCommand = new Func<object, bool>(ShowKeyValuePaste);
            Commands.Paste = new Action<object>(Paste);
            Commands.Link = new Action<object>(Link);

            // Initial keyboard focus goes to the filter box, not to the tree.
            toolbarFilter.Focus();
        }

        void ExplorerView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Nulling the delegates stops the hub from calling into this control after it has left
            // the tree.
            Commands.OnDragDrop = null;
            Commands.SetFocusToExplorerTreeView = null;

            Commands.CopyExplorerViewItem = null;
            Commands.ShowHostPasteCommand = null;
            Commands.ShowTemplatePasteCommand = null;
            Commands.ShowReportPasteCommand = null;
            Commands.Paste = null;
            Commands.Link = null;
        }

        /// <summary>
        /// Selects the node under the right-click first, so the context menu acts on that node and
        /// not on the previous selection.
        /// </summary>
        void Tvw_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The click target is usually an inner element of the item template, so the code
                // walks up to the owning TreeViewItem.
                var treeViewItem = UIUtil.FindParent<TreeViewItem>(e.OriginalSource as DependencyObject);

                if (treeViewItem != null)
                {
                    var vm = treeViewItem.DataContext as TreeNodeViewModel;

                    treeViewItem.IsSelected = true;

                    e.Handled = true;
                    tvw.Focus();

                    // Raising the change on MenuItemVMs makes the bound context menu rebuild its
                    // items for the newly selected node.
                    vm.NotifyPropertyChanged("MenuItemVMs");
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Only leaf nodes (IsLastNode) open a detail view on double-click; group nodes are left
        /// unhandled, so their default double-click behaviour still applies.
        /// </summary>
        void TreeViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var treeViewItem = sender as TreeViewItem;

                if(treeViewItem != null)
                {
                    var vm = treeViewItem.DataContext as TreeNodeViewModel;

                    if(vm != null && vm.IsLastNode)
                    {
                        vm.ViewDetail();
                        e.Handled = true;
                    }
                }

            }
            catch (Exception ex)
			{
				Commands.DisplayException(ex);
			}
        }

        /// <summary>
        /// Leaving the rename text box ends renaming. Groups go through CancelRename, while other
        /// nodes only drop out of rename mode.
        /// </summary>
        void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var tbx = sender as TextBox;

            var vm = tbx.DataContext as TreeNodeViewModel;

            if (vm != null)
            {
                var groupVM = vm as GroupViewModel;

                if (groupVM != null)
                    groupVM.CancelRename();
                else
                    vm.IsInRenameMode = false;
            }
        }

        /// <summary>
        /// Set by every left-button press in the tree and cleared by the next bring-into-view
        /// request, so clicking a node selects it without the tree scrolling to it.
        /// </summary>
        bool ignoreNextRequestBringIntoView = false;

        /// <summary>
        /// Only the first request after a click is swallowed; requests from keyboard navigation or
        /// code still scroll normally.
        /// </summary>
        void TreeViewItem_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            if (ignoreNextRequestBringIntoView)
            {
                ignoreNextRequestBringIntoView = false;
                e.Handled = true;
            }
        }

        void Tvw_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ignoreNextRequestBringIntoView = true;
        }

        /// <summary>
        /// Type-ahead search. A letter or digit key jumps to the next node matching that character;
        /// for example, pressing S passes "S" to FindNext.
        /// </summary>
        void Tvw_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                var vm = this.DataContext as ExplorerViewModel;

                if (vm == null)
                    return;

                if (vm.SelectedItem == null)
                    return;

                // While a node is being renamed, keys must reach its text box and must not move
                // the selection.
                if(vm.SelectedItem.IsInRenameMode)
                    return;
                
                var c = KeyExtensions.GetCharFromKey(e.Key);

                if (!char.IsLetterOrDigit(c))
                    return;
                
                // The key is marked handled only when FindNext reports a match, so unmatched
                // characters keep the tree's default handling.
                e.Handled = vm.FindNext(c.ToString());
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Brings a node into view and gives it keyboard focus. The node is the sender if it is a
        /// tree node, otherwise the tree's current selection. If a node is passed but has no
        /// generated container, nothing happens and the code does not fall back to the selection.
        /// </summary>
        public void SetFocusToExplorerTreeView(object sender, bool setFocusToTreeView)
        {
            var tvm = sender as TreeNodeViewModel;

            if(tvm != null)
            {
                // The search is recursive because nested nodes live in the item containers of
                // their parents, not of the TreeView itself.
                var tvi = tvw.ItemContainerGenerator.ContainerFromItemRecursive(tvm);

                if(tvi != null)
                {
                    tvi.BringIntoView();
                    tvi.Focus();
                    Keyboard.Focus(tvi);

                    return;
                }
            }
            else
            {
                var tvi2 = tvw.ItemContainerGenerator.ContainerFromItemRecursive(tvw.SelectedItem);

                if (tvi2 != null)
                {
                    tvi2.BringIntoView();
                    tvi2.Focus();
                    Keyboard.Focus(tvi2);
                }
            }
        }

        /// <summary>
        /// Routed-event entry point; the async delete prompt is started without being awaited.
        /// </summary>
        void Delete(object sender, RoutedEventArgs e)
        {
            Delete().FireAndForget();
        }

        async Task Delete()
        {
            var vm = this.DataContext as ExplorerViewModel;

            if (vm == null)
                return;

            await MainViewModel.Instance.DeletePrompt(vm.SelectedItem);
        }

        /// <summary>
        /// Overload published as Commands.CopyExplorerViewItem. The sender is the node to copy, and
        /// a sender that is not a tree node falls back to the selected item.
        /// </summary>
        void Copy(object sender)
        {
            Copy(sender, null);
        }

        void Copy(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                var vm = this.DataContext as ExplorerViewModel;

                if (vm == null)
                    return;

                var tvm = sender as TreeNodeViewModel;

                if (tvm == null)
                    tvm = vm.SelectedItem;

                // Each type check below is independent, and the clipboard format is the model
                // type's full name. Host and auto-config nodes are stored as newly constructed
                // models built from the node's model; the other kinds store the node's Model
                // object itself.
                var hvm = tvm as HostViewModel;

                if (hvm != null)
                {
                    var model = new HostModel(hvm.Model);
                    Clipboard.SetData(typeof(HostModel).ToString(), model);
                }
                
                var tmvm = tvm as TemplateViewModel;

                if (tmvm != null)
                    Clipboard.SetData(typeof(TemplateModel).ToString(), tmvm.Model);
                
                var rvm = tvm as ReportViewModel;

                if (rvm != null)
                    Clipboard.SetData(typeof(ReportModel).ToString(), rvm.Model);
                
                var fvm = tvm as FilterViewModel;

                if (fvm != null)
                    Clipboard.SetData(typeof(FilterModel).ToString(), fvm.Model);

                var avm = tvm as ActionViewModel;

                if (avm != null)
                    Clipboard.SetData(typeof(ActionModel).ToString(), avm.Model);

                var svm = tvm as ScheduleViewModel;

                if (svm != null)
                    Clipboard.SetData(typeof(ScheduleModel).ToString(), svm.Model);

                var dpvm = tvm as DataProviderViewModel;

                if (dpvm != null)
                    Clipboard.SetData(typeof(DataProviderModel).ToString(), dpvm.Model);

                
                var dsvm = tvm as DirectoryServiceViewModel;

                if (dsvm != null)
                    Clipboard.SetData(typeof(DirectoryServiceModel).ToString(), dsvm.Model);

                var acvm = tvm as AutoConfigViewModel;

                if (acvm != null)
                    Clipboard.SetData(typeof(AutoConfigModel).ToString(), new AutoConfigModel(acvm.Model));

                var kvvm = tvm as KeyValueTreeViewModel;

                if (kvvm != null)
                    Clipboard.SetData(typeof(KeyValueModel).ToString(), kvvm.Model);

            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Paste-visibility checks published on Commands. Each returns true only when the clipboard
        /// holds data under its model's format name that casts to that model type. The same pattern
        /// repeats for each model kind below.
        /// </summary>
        bool ShowHostPaste(object sender)
        {
            var model = Clipboard.GetData(typeof(HostModel).ToString()) as HostModel;

            if (model != null)
                return true;

            return false;
        }

        bool ShowTemplatePaste(object sender)
        {
            var model = Clipboard.GetData(typeof(TemplateModel).ToString()) as TemplateModel;

            if (model != null)
                return true;

            return false;
        }

        bool ShowReportPaste(object sender)
        {
            var model = Clipboard.GetData(typeof(ReportModel).ToString()) as ReportModel;

            if (model != null)
                return true;

            return false;
        }

        bool ShowAutoConfigPaste(object sender)
        {
            var model = Clipboard.GetData(typeof(AutoConfigModel).ToString()) as AutoConfigModel;

            if (model != null)
                return true;

            return false;
        }

        bool ShowFilterPaste(object sender)
        {
            var model = Clipboard.GetData(typeof(FilterModel).ToString()) as FilterModel;

            if (model != null)
                return true;

            return false;
        }

        bool ShowActionPaste(object sender)
        {
            var model = Clipboard.GetData(typeof(ActionModel).ToString()) as ActionModel;

            if (model != null)
                return true;

            return false;
        }

        bool ShowSchedulePaste(object sender)
        {
            var model = Clipboard.GetData(typeof(ScheduleModel).ToString()) as ScheduleModel;

            if (model != null)
                return true;

            return false;
        }

        bool ShowKeyValuePaste(object sender)
        {
            var model = Clipboard.GetData(typeof(KeyValueModel).ToString()) as KeyValueModel;

            if (model != null)
                return true;

            return false;
        }

        /// <summary>
        /// Published as Commands.Paste. It and the routed overload below start a plain paste, while
        /// the two Link variants start the same paste with link set to true.
        /// </summary>
        public void Paste(object sender)
        {
            PasteAsync().FireAndForget();
        }

        void Paste(object sender, ExecutedRoutedEventArgs e)
        {
            PasteAsync().FireAndForget();
        }

        public void Link(object sender)
        {
            PasteAsync(true).FireAndForget();
        }

        void Link(object sender, ExecutedRoutedEventArgs e)
        {
            PasteAsync(true).FireAndForget();
        }

        /// <summary>
        /// Paste dispatch, driven by the selected node's type and tried in a fixed order; the first
        /// branch that handles the paste ends it. Host-to-template and host-to-report assignment
        /// come first and ignore the link flag. After that comes one generic attempt per model
        /// kind.
        /// </summary>
        async Task PasteAsync(bool link = false)
        {
            var vm = this.DataContext as ExplorerViewModel;

            if (vm == null)
                return;

            var tvm = vm.SelectedItem;

            // A host node accepts a template or a report from the clipboard. A template wins if
            // both formats are present.
            var hvm = tvm as HostViewModel;

            if (hvm != null)
            {
                var tmodel = Clipboard.GetData(typeof(TemplateModel).ToString()) as TemplateModel;

                if (tmodel != null)
                {
                    await MainViewModel.Instance.AssignHostToTemplate(tmodel, hvm.Model);
                    return;
                }

                var rmodel = Clipboard.GetData(typeof(ReportModel).ToString()) as ReportModel;

                if (rmodel != null)
                {
                    await MainViewModel.Instance.AssignHostToReport(rmodel, hvm.Model);
                    return;
                }
            }

            var tmvm = tvm as TemplateViewModel;

            if (tmvm != null)
            {
                var hmodel = Clipboard.GetData(typeof(HostModel).ToString()) as HostModel;

                if (hmodel != null)
                {
                    await MainViewModel.Instance.AssignHostToTemplate(tmvm.Model, hmodel);
                    return;
                }
            }

            var rvm = tvm as ReportViewModel;

            if (rvm != null)
            {
                var hmodel = Clipboard.GetData(typeof(HostModel).ToString()) as HostModel;

                if (hmodel != null)
                {
                    // Unlike the template case above, this call receives the report view model
                    // itself, not its Model.
                    await MainViewModel.Instance.AssignHostToReport(rvm, hmodel);
                    return;
                }
            }

            // Example: a host group node is selected and a HostModel is on the clipboard. The host
            // branches above do not match, because the node is not a HostViewModel. Here the
            // group-type test matches, and AssignLastNodes receives the group with the host model.
            if (await Paste<HostModel>(typeof(HostViewModel),
                                typeof(HostsViewModel),
                                typeof(HostGroupViewModel), 
                                typeof(HostModel),
                                MainViewModel.Instance.HostVMs,
                                link))
                return;

            if (await Paste<TemplateModel>(typeof(TemplateViewModel),
                                typeof(TemplatesViewModel),
                                typeof(TemplateGroupViewModel),
                                typeof(TemplateModel),
                                MainViewModel.Instance.TemplateVMs,
                                link))
                return;

            if (await Paste<ReportModel>(typeof(ReportViewModel),
                                typeof(ReportsViewModel),
                                typeof(ReportGroupViewModel),
                                typeof(ReportModel),
                                MainViewModel.Instance.ReportVMs,
                                link))
                return;

            if (await Paste<FilterModel>(typeof(FilterViewModel),
                                typeof(FiltersViewModel),
                                typeof(FilterGroupViewModel),
                                typeof(FilterModel),
                                MainViewModel.Instance.FilterVMs,
                                link))
                return;

            if (await Paste<ActionModel>(typeof(ActionViewModel),
                                typeof(ActionsViewModel),
                                typeof(ActionGroupViewModel),
                                typeof(ActionModel),
                                MainViewModel.Instance.ActionVMs,
                                link))
                return;

            if (await Paste<ScheduleModel>(typeof(ScheduleViewModel),
                                typeof(SchedulesViewModel),
                                typeof(ScheduleGroupViewModel),
                                typeof(ScheduleModel),
                                MainViewModel.Instance.ScheduleVMs,
                                link))
                return;

            if (await Paste<KeyValueModel>(typeof(KeyValueTreeViewModel),
                                typeof(KeyValuesViewModel),
                                typeof(KeyValueGroupViewModel),
                                typeof(KeyValueModel),
                                MainViewModel.Instance.KeyValueVMs,
                                link))
                return;

            if (await Paste<DataProviderModel>(typeof(DataProviderViewModel),
                                typeof(DataProvidersViewModel),
                                typeof(DataProviderGroupViewModel),
                                typeof(DataProviderModel),
                                MainViewModel.Instance.DataProviderVMs,
                                link))
                return;

            if (await Paste<DirectoryServiceModel>(typeof(DirectoryServiceViewModel),
                                typeof(DirectoryServicesViewModel),
                                typeof(DirectoryServiceGroupViewModel),
                                typeof(DirectoryServiceModel),
                                MainViewModel.Instance.DirectoryServiceVMs,
                                link))
                return;

            // Last kind tried, so its result is not checked.
            await Paste<AutoConfigModel>(typeof(AutoConfigViewModel),
                                typeof(AutoConfigsViewModel),
                                typeof(AutoConfigGroupViewModel),
                                typeof(AutoConfigModel),
                                MainViewModel.Instance.AutoConfigVMs,
                                link);
        }

        /// <summary>
        /// Matches the selected node against one model kind. It tests the leaf view model type,
        /// then the collection type, then the group type. GetType() equality is exact, so
        /// subclasses of these types do not match. It returns true once the selection matches,
        /// whatever the clipboard holds; AssignLastNodes receives whatever GetData returns for
        /// modelType's name, which may be null.
        /// </summary>
        async Task<bool> Paste<M>(Type vmType, Type vmsType, Type groupVMType, Type modelType, IObjectViewModels objectVMs, bool link)
            where M : BaseGroupAssignmentModel
        {
            var vm = this.DataContext as ExplorerViewModel;

            if (vm == null)
                return false;

            var tvm = vm.SelectedItem;

            if (tvm != null)
            {
                if (tvm.GetType() == vmType)
                {
                    await MainViewModel.Instance.AssignLastNodes(tvm, Clipboard.GetData(modelType.ToString()), link);
                    return true;
                }

                if (tvm.GetType() == vmsType)
                {
                    // The collection and group branches need the node cast to the interface or
                    // base type that AssignLastNodes takes. If the cast fails, the code moves on
                    // to the next check.
                    var ovm = tvm as IObjectViewModels;

                    if (ovm != null)
                    {
                        await MainViewModel.Instance.AssignLastNodes(ovm, Clipboard.GetData(modelType.ToString()), link);
                        return true;
                    }
                }

                if (tvm.GetType() == groupVMType)
                {
                    var gvm = tvm as GroupViewModel;

                    if (gvm != null)
                    {
                        await MainViewModel.Instance.AssignLastNodes(gvm, Clipboard.GetData(modelType.ToString()), link);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Ctrl+M handler. It reads the tree's own SelectedItem and does nothing when no tree node
        /// is selected.
        /// </summary>
        void Merge(object sender)
        {
            var tvm = tvw.SelectedItem as TreeNodeViewModel;

            if (tvm == null)
                return;

            MainViewModel.Instance.ViewMergeDoc(tvm);
        }

        /// <summary>
        /// The dragDropContextMenu offers link and move after a drop; these two handlers start the
        /// chosen operation.
        /// </summary>
        void OnDragDropLink(object sender, RoutedEventArgs e)
        {
            OnDragDrop(true).FireAndForget();
        }

        void OnDragDropMove(object sender, RoutedEventArgs e)
        {
            OnDragDrop(false).FireAndForget();
        }

        /// <summary>
        /// Drop payload, kept between the drop and the user's choice in the context menu; a later
        /// drop overwrites it.
        /// </summary>
        private object latestDragDropInfo;

        /// <summary>
        /// Published as Commands.OnDragDrop. It stores the payload before opening the menu, because
        /// the menu handlers read it later. On failure the payload is cleared so that a later menu
        /// click cannot act on a stale drop.
        /// </summary>
        private void OnDragDrop(object sender)
        {
            try
            {
                latestDragDropInfo = sender;

                var cm = FindResource("dragDropContextMenu") as ContextMenu;
                cm.IsOpen = true;
            }
            catch (Exception ex)
            {
                latestDragDropInfo = null;
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Takes the payload and clears the field before awaiting, so a second menu click or a new
        /// drop cannot reuse the same payload.
        /// </summary>
        private async Task OnDragDrop(bool link)
        {
            var info = latestDragDropInfo;
            latestDragDropInfo = null;

            await ((ExplorerViewModelEx)DataContext).OnDragDropped(info, link);
        }
        
        /// <summary>
        /// Find command handler; it moves focus to the toolbar filter.
        /// </summary>
        public void Find(object sender, ExecutedRoutedEventArgs e)
        {
            toolbarFilter.SetFocus();
        }
    }
}
