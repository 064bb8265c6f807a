using System.ComponentModel;

namespace XPlatformWindowsShared
{
    public static class PInvokeUtil
    {
        /// <summary>
        /// The system's message for a Win32 error code, e.g. 5 gives "Access is denied.".
        /// </summary>
        public static string GetMessageWithException(int errorCode)
        {
            return new Win32Exception(errorCode).Message;
        }
    }
}
