/*
 * Passes an event log entry unchanged to BaseSecurityEntry4733 and adds no behavior.
 */
using ServerManagerLibrary;

namespace ServerManagerService
{
    public class SecurityEntry4733 : BaseSecurityEntry4733
    {
        #region Constructors
        public SecurityEntry4733(CBEventLogEntry entry)
            : base(entry)
        {
        }
        #endregion
    }
}
