using System;

namespace UILib.Utils
{
    /// <summary>
    /// Argument checks: <c>Guard.Requires.NotNull(value, nameof(value))</c>.
    /// </summary>
    public static class Guard
    {
        public static class Requires
        {
            /// <summary>
            /// Throws <see cref="ArgumentNullException"/> when the value is null; returns the value otherwise.
            /// </summary>
            public static T NotNull<T>(T value, string parameterName = null)
            {
                if (value == null)
                {
                    throw new ArgumentNullException(parameterName ?? typeof(T).Name);
                }

                return value;
            }
        }
    }
}
