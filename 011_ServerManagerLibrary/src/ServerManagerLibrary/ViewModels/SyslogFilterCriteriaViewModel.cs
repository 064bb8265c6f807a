namespace ServerManagerLibrary
{
    /// <summary>The criteria of a syslog filter being edited.</summary>
    public class SyslogFilterCriteriaViewModel : BaseViewModel
    {
        public SyslogFilterCriteriaViewModel(SyslogFilterCriteriaModel model)
        {
            Model = model;
        }

        public SyslogFilterCriteriaModel Model { get; }
    }
}
