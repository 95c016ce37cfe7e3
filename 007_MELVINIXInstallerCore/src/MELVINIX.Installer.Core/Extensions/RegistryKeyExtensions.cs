using Microsoft.Win32;

namespace MELVINIX.Installer.Core.Extensions
{
    internal static class RegistryKeyExtensions
    {
        /// <summary>
        /// Try to open a subkey without throw exception
        /// </summary>
        /// <param name="key">The registry key to open.</param>
        /// <param name="subkey">The subkey path to open.</param>
        /// <param name="registryKey">Specify output variable to return eventually.</param>
        /// <returns>False in case of error.</returns>
        internal static bool TryOpenSubKey(this RegistryKey key, string subkey, out RegistryKey? registryKey)
        {
            try
            {
                // OpenSubKey returns null for a missing key, so true with a null registryKey means
                // absent. False means the open threw, for example on denied access.
                registryKey = key.OpenSubKey(subkey);
                return true;
            }
            catch
            {
                registryKey = null;
                return false;
            }
        }

        /// <summary>
        /// Try to a value without throw exception
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="key">The registry key to retrieve the value from.</param>
        /// <param name="keyName">The name of the value to retrieve.</param>
        /// <returns>Type value or default value in case of error.</returns>
        internal static T? GetValue<T>(this RegistryKey key, string keyName)
        {
            try
            {
                // A missing value gives default(T). A stored value of another type makes the cast
                // throw, and default is returned.
                return (T?)key.GetValue(keyName, default(T));
            }
            catch
            {
                return default;
            }
        }
    }
}
