using ServerManagerLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// What the actions of a directory size monitor are told when it triggers or recovers: the
    /// monitor and the folder's result.
    /// </summary>
    public class DirectorySizeMonitorActionData : MonitorActionData
    {
        public DirectorySizeMonitorActionData(ExecutableState state, MonitorModel model, SResultModel result) : base(state, model, result)
        {
        }
    }
}
