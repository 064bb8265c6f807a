using XPlatformShared;

namespace System.Threading.Tasks
{
    public static class TaskErrorHandlerExtensions
    {
        /// <summary>
        /// Lets the task run on without awaiting it; a failure goes to the handler, or to the log
        /// when there is none.
        /// </summary>
        public static void FireAndForget(this Task task, IErrorHandler handler)
        {
            task.ContinueWith(t =>
            {
                if (handler != null) handler.HandleError(t.Exception.GetBaseException());
                else Logger.Instance?.Log(t.Exception.GetBaseException());
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
