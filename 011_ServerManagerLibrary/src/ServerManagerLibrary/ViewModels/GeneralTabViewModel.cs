using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The general tab of the objects being edited together (templates, reports): name, description,
    /// whether they run, their schedule and who they are assigned to.
    /// </summary>
    public class GeneralTabViewModel : BaseViewModel
    {
        /// <summary>The service's monitors object, which lists the users an audit can be assigned to.</summary>
        public const string MONITORS_OBJECT_ID = "CD56E278DCDF43A692AD9E20C383F192";

        public GeneralTabViewModel(IEnumerable<BaseExecutableModel> models)
        {
            Models = new List<BaseExecutableModel>(models);
            Fields = new ModelFieldsTabViewModel(null, Models, nameof(BaseExecutableModel.Description), nameof(BaseExecutableModel.Enabled), nameof(BaseExecutableModel.RetainHistoryDays)).Fields;
        }

        public List<BaseExecutableModel> Models { get; }

        /// <summary>The name of the one object edited; several keep their own names.</summary>
        public string Name
        {
            get => Models.Count == 1 ? Models[0].Name : string.Empty;
            set
            {
                if (Models.Count == 1)
                    Models[0].Name = value;
                NotifyPropertyChanged();
            }
        }

        public List<ModelFieldViewModel> Fields { get; }

        /// <summary>The schedules the objects can run on.</summary>
        public ScheduleModel[] Schedules => MainViewModel.Instance.ScheduleVMs.Models;

        /// <summary>The schedule the objects run on; 0 when they differ.</summary>
        public uint ScheduleId
        {
            get
            {
                var ids = Models.Select(m => m.SchedulesModel.ScheduleId).Distinct().ToList();
                return ids.Count == 1 ? ids[0] : 0;
            }
            set
            {
                foreach (var model in Models)
                    model.SchedulesModel.ScheduleId = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>The users of the service's domain (or machine) an audit can be assigned to.</summary>
        public ObservableCollection<string> AvailableUsers { get; } = new ObservableCollection<string>();

        /// <summary>The user the objects are assigned to; empty when they differ.</summary>
        public string AssignedTo
        {
            get
            {
                var assigned = Models.Select(m => m.AssignedTo).Distinct().ToList();
                return assigned.Count == 1 ? assigned[0] : string.Empty;
            }
            set
            {
                foreach (var model in Models)
                    model.AssignedTo = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>Reads the users again from the service's monitors object.</summary>
        public async Task RefreshAvailableUsersAsync()
        {
            var users = (string[])await MainViewModel.Instance.InvokeAsync(MONITORS_OBJECT_ID, "GetActiveDirectoryUsers") ?? new string[0];
            AvailableUsers.Clear();
            foreach (var user in users)
                AvailableUsers.Add(user);
        }

        public override string ToString() => Resources.GENERAL;
    }
}
