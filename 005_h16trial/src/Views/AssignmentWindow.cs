using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager.Views
{
    /// <summary>Assigns the ticked objects to the group chosen (AssignmentViewModel).</summary>
    public class AssignmentWindow : OkCancelWindow
    {
        public AssignmentWindow(AssignmentViewModel vm) : base(ServerManagerLibrary.Resources.GROUPS, Body(vm))
        {
            VM = vm;
            DataContext = vm;
        }

        public AssignmentViewModel VM { get; }

        private static UIElement Body(AssignmentViewModel vm)
        {
            var groups = new ComboBox { ItemsSource = vm.GroupVMs, DisplayMemberPath = nameof(GroupViewModel.Name) };
            groups.SelectionChanged += (s, e) => vm.SelectedGroup = groups.SelectedItem as GroupViewModel;
            var objects = new ItemsControl { ItemsSource = vm.ObjectVMs, MinWidth = 300 };
            objects.ItemTemplate = new DataTemplate { VisualTree = CheckBoxFactory() };
            var panel = new DockPanel();
            DockPanel.SetDock(groups, Dock.Top);
            panel.Children.Add(groups);
            panel.Children.Add(new ScrollViewer { Content = objects, MaxHeight = 400 });
            return panel;
        }

        private static FrameworkElementFactory CheckBoxFactory()
        {
            var factory = new FrameworkElementFactory(typeof(CheckBox));
            factory.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding(nameof(TreeNodeViewModel.Name)));
            factory.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(nameof(TreeNodeViewModel.IsChecked)));
            return factory;
        }

        protected override bool Accept()
        {
            VM.Assign().FireAndForget();
            return true;
        }
    }
}
