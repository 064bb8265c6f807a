/*
 * Passes an event log entry unchanged to BaseSecurityEntry4757 and adds no behavior.
 */
using ServerManagerLibrary;

namespace ServerManagerService
{
    public class SecurityEntry4757 : BaseSecurityEntry4757
    {
        #region Constructors
        public SecurityEntry4757(CBEventLogEntry entry)
            : base(entry)
        {
        }

        #endregion

    }
}
