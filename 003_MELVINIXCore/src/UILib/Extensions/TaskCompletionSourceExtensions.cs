using System.Threading.Tasks;

namespace UILib.Extensions
{
    public static class TaskCompletionSourceExtensions
    {
        /// <summary>
        /// The source's result; if it has not completed within the timeout, the source is completed with <paramref name="timeoutResult"/>.
        /// </summary>
        public static async Task<T> CompleteOnTimeout<T>(this TaskCompletionSource<T> source, TimeSpan timeout, T timeoutResult)
        {
            Task completed = await Task.WhenAny(source.Task, Task.Delay(timeout)).ConfigureAwait(false);
            if (completed != source.Task)
            {
                source.TrySetResult(timeoutResult);
            }

            return await source.Task.ConfigureAwait(false);
        }
    }
}
