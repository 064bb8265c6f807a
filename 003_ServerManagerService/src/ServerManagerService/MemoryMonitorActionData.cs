using ServerManagerLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// What the actions of a memory monitor are told when it triggers: the monitor and its result.
    /// </summary>
    public class MemoryMonitorActionData : MonitorActionData
    {
        public MemoryMonitorActionData(ExecutableState state, MonitorModel model, SResultModel result) : base(state, model, result)
        {
        }
    }
}
