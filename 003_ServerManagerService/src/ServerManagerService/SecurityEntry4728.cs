/*
 * Passes an event log entry unchanged to BaseSecurityEntry4728 and adds no behavior.
 */
using ServerManagerLibrary;

namespace ServerManagerService
{
    public class SecurityEntry4728 : BaseSecurityEntry4728
    {
        #region Constructors
        public SecurityEntry4728(CBEventLogEntry entry)
            : base(entry)
        {
        }
        #endregion
    }
}
