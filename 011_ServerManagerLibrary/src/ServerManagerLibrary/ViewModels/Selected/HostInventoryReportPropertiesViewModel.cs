/*
 * Wraps a HostInventoryReportModel so that setting HideInfoResults or HideErrorResults writes
 * straight to the model and raises a change notification, which in turn marks the view model
 * dirty.
 */
namespace ServerManagerLibrary
{
    /// <summary>The columns and results a host inventory report shows (its HostInventoryReportModel); IsDirty once changed.</summary>
    public class HostInventoryReportPropertiesViewModel : BaseViewModel
    {
        public HostInventoryReportPropertiesViewModel(HostInventoryReportModel model)
        {
            Model = model;
            PropertyChanged += (s, e) =>
            {
                // Any notified change except one named IsDirty marks the report changed. For
                // example, setting HideErrorResults writes the model and raises PropertyChanged,
                // so IsDirty becomes true and stays true until something sets it back to false.
                if (e.PropertyName != nameof(IsDirty))
                    IsDirty = true;
            };
        }

        public HostInventoryReportModel Model { get; }

        public bool IsDirty { get; set; }

        public bool HideInfoResults
        {
            get => Model.HideInfoResults;
            set
            {
                Model.HideInfoResults = value;
                NotifyPropertyChanged();
            }
        }

        public bool HideErrorResults
        {
            get => Model.HideErrorResults;
            set
            {
                Model.HideErrorResults = value;
                NotifyPropertyChanged();
            }
        }
    }
}
