namespace ServerManagerLibrary
{
    /// <summary>A schedule's properties: one list of its settings.</summary>
    public class SchedulePropertiesDocViewModel : PropertiesDocViewModel<ScheduleModel>
    {
        public SchedulePropertiesDocViewModel(ScheduleViewModel node) : base(node) { }
    }
}
