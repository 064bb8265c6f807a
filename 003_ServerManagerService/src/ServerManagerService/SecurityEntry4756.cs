/*
 * Passes an event log entry unchanged to BaseSecurityEntry4756 and adds no behavior.
 */
using ServerManagerLibrary;

namespace ServerManagerService
{
    public class SecurityEntry4756 : BaseSecurityEntry4756
    {
        #region Constructors

        public SecurityEntry4756(CBEventLogEntry entry)
            : base(entry)
        {
        }

        #endregion

    }
}
