/*
 * Passes an event log entry unchanged to BaseSecurityEntry4732 and adds no behavior.
 */
using ServerManagerLibrary;

namespace ServerManagerService
{
    public class SecurityEntry4732 : BaseSecurityEntry4732
    {
        #region Constructors
        public SecurityEntry4732(CBEventLogEntry entry)
            : base(entry)
        {
        }
        #endregion
    }
}
