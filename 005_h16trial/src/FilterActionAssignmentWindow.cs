using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Assigns actions to a filter of a log template: the filter, and the actions it fires. A new
    /// assignment is made for the kind of log given.
    /// </summary>
    public class FilterActionAssignmentWindow : OkCancelWindow
    {
        private readonly ComboBox cbxFilters;
        private readonly ListBox lbxActions;

        public FilterActionAssignmentWindow(FilterActionViewModel vm, LogTypes logType) : this(vm ?? new FilterActionViewModel(logType), new ComboBox(), new ListBox { SelectionMode = SelectionMode.Multiple, MinHeight = 150 }) { }

        private FilterActionAssignmentWindow(FilterActionViewModel vm, ComboBox cbx, ListBox lbx) : base(ServerManagerLibrary.Resources.FILTER, Body(cbx, lbx))
        {
            VM = vm;
            cbxFilters = cbx;
            lbxActions = lbx;
            cbxFilters.ItemsSource = MainViewModel.Instance.FilterVMs.Models;
            cbxFilters.SelectedItem = MainViewModel.Instance.FilterVMs.GetObjectModel(vm.FilterId);
            lbxActions.ItemsSource = MainViewModel.Instance.ActionVMs.Models;
            foreach (var action in MainViewModel.Instance.ActionVMs.Models.Where(a => vm.ActionIds.Ids.Contains(a.Id)))
                lbxActions.SelectedItems.Add(action);
        }

        public FilterActionViewModel VM { get; }

        private static UIElement Body(ComboBox cbx, ListBox lbx)
        {
            cbx.DisplayMemberPath = nameof(FilterModel.Name);
            lbx.DisplayMemberPath = nameof(ActionModel.Name);
            var panel = new StackPanel { MinWidth = 300 };
            panel.Children.Add(cbx);
            panel.Children.Add(lbx);
            return panel;
        }

        protected override bool Accept()
        {
            if (!(cbxFilters.SelectedItem is FilterModel filter))
                throw new System.ArgumentException(ServerManagerLibrary.Resources.SELECT_NO_ITEM_SELECTED);
            VM.FilterId = filter.Id;
            VM.ActionIds.Ids.Clear();
            foreach (ActionModel action in lbxActions.SelectedItems)
                VM.ActionIds.AddId(action.Id);
            return true;
        }
    }
}
