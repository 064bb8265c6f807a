using System;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run without awaiting it (event handlers of the views); if it fails, its
        /// error is shown through Commands.DisplayException.
        /// </summary>
        public static void FireAndForget(this Task task)
        {
            task.ContinueWith(t => Commands.DisplayException(t.Exception.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
