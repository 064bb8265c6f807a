namespace ServerManagerLibrary
{
    /// <summary>
    /// The status of an executable that is not a monitor (a report): its explorer node and the status its service object's
    /// StateUpdatedEvent sent (ExecutableStatusTabView; the running reports document lists these).
    /// </summary>
    public class BaseExecutableStatusTabViewModel : BaseViewModel
    {
        private MonitorStatusModel statusModel;

        public BaseExecutableStatusTabViewModel(TreeNodeViewModel executableVM)
        {
            ExecutableVM = executableVM;
        }

        public TreeNodeViewModel ExecutableVM { get; }

        public MonitorStatusModel StatusModel
        {
            get => statusModel;
            set
            {
                statusModel = value;
                NotifyPropertyChanged();
            }
        }

        public override string ToString() => Resources.STATUS;
    }
}
