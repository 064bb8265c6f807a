using System;

namespace XPlatformShared
{
    /// <summary>
    /// Takes the failure of work that nobody awaits (see TaskExtensions.FireAndForget).
    /// </summary>
    public interface IErrorHandler
    {
        void HandleError(Exception ex);
    }
}
