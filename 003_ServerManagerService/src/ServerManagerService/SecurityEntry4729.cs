/*
 * Passes an event log entry unchanged to BaseSecurityEntry4729 and adds no behavior.
 */
using ServerManagerLibrary;

namespace ServerManagerService
{
    public class SecurityEntry4729 : BaseSecurityEntry4729
    {
        #region Constructors
        public SecurityEntry4729(CBEventLogEntry entry)
            : base(entry)
        {
        }
        #endregion
    }
}
