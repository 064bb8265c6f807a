using System;
using System.Windows;
using ServerManagerLibrary;

namespace ServerManager.Views
{
    public partial class AddScheduleExclusionWindow : Window
    {
        public DayTimeExclusionsViewModel VM { get; private set; } = new DayTimeExclusionsViewModel(new DayTimeXModel());

        public ExclusionViewModel ExclusionVM { get; private set; }


        public AddScheduleExclusionWindow(object sender)
        {
            InitializeComponent();

            // An existing exclusion seeds a new item model built from its model; any other sender
            // gets an empty item.
            ExclusionVM = sender is ExclusionViewModel evm ? new ExclusionViewModel(VM, new DayTimeXItemModel(evm.Model)) :
                                                             new ExclusionViewModel(VM, new DayTimeXItemModel());
            DataContext = ExclusionVM;
        }


        private void OK(object sender, RoutedEventArgs e)
        {
            try
            {
                // The exclusion is added only on OK; Cancel leaves VM untouched, and a failed add
                // keeps the dialog open.
                VM.AddItem(ExclusionVM);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Cancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
