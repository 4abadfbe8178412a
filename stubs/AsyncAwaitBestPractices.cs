// Replacement for the AsyncAwaitBestPractices package, which is not served here: only the member
// the plug-in calls.
using System;
using System.Threading.Tasks;

namespace AsyncAwaitBestPractices
{
    public static class SafeFireAndForgetExtensions
    {
        /// <summary>
        /// Starts observing the task without awaiting it; an exception is handed to the handler.
        /// </summary>
        public static async void SafeFireAndForget(this Task task, Action<Exception> onException = null)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                onException?.Invoke(e);
            }
        }
    }
}
