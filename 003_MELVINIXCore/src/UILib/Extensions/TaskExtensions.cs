using System;
using System.Threading.Tasks;

namespace UILib.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Awaits the task so that its failure is observed: an exception goes to onException (if given) instead of being lost or thrown.
        /// </summary>
        public static async Task FireAndForgetSafeAsync(this Task task, Action<Exception> onException = null)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                onException?.Invoke(exception);
            }
        }
    }
}
