using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A monitor's status (a tab of its document): running or not, its last result, when it ran last and runs next, and
    /// its first and last triggered results; read with the monitors object's GetStatus and kept up to date by its
    /// StateUpdatedEvent.
    /// </summary>
    public class MonitorStatusTabViewModel : BaseViewModel
    {
        private MonitorStatusModel statusModel;

        public MonitorStatusTabViewModel(HostViewModel monitorVM)
        {
            MonitorVM = monitorVM;
        }

        public HostViewModel MonitorVM { get; }

        public MonitorStatusModel StatusModel
        {
            get => statusModel;
            set
            {
                statusModel = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>Takes a status the service sent when it is this monitor's (keyIds: the host's id and the template's).</summary>
        public void OnStateUpdated(uint[] keyIds, MonitorStatusModel status)
        {
            if (keyIds.SequenceEqual(new[] { MonitorVM.Id, MonitorVM.Template.Id }))
                StatusModel = status;
        }

        public override string ToString() => Resources.STATUS;
    }
}
