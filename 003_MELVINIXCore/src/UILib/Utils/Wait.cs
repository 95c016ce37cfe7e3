using System.Threading.Tasks;

namespace UILib.Utils
{
    /// <summary>
    /// Waits for a condition by asking it again after each interval, a given number of times at most.
    /// </summary>
    public static class Wait
    {
        /// <summary>
        /// True as soon as the condition holds; false once it failed <paramref name="maxAttempts"/> times.
        /// </summary>
        public static async Task<bool> ForAsync(Func<Task<bool>> condition, TimeSpan interval, int maxAttempts)
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                if (await condition())
                {
                    return true;
                }

                if (attempt < maxAttempts)
                {
                    await Task.Delay(interval);
                }
            }

            return false;
        }
    }
}
