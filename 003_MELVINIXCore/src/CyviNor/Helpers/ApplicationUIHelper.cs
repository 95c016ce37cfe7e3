using MELVINIX.Assets;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using UILib.Utils;

namespace CyviNor.Helpers
{
    /// <summary>
    /// Holds application UI helpers.
    /// </summary>
    public static class ApplicationUIHelper
    {
        /// <summary>
        /// Gets the application exe name.
        /// </summary>
        public static string GetAppExeName()
        {
            string appName = Strings.AppNameAlias;
            return appName.Replace(" ", string.Empty) + ".exe";
        }

        /// <summary>
        /// Gets the application window.
        /// </summary>
        public static async Task<Window> GetApplicationWindowAsync()
        {
            return await UIHelper.RunOnDisplayThreadAsync(() =>
            {
                return Application.Current?.MainWindow;
            });
        }
        /// <summary>
        /// Determines whether the application is minimized.
        /// </summary>
        public static bool IsApplicationMinimized()
        {
            return Application.Current?.MainWindow?.WindowState == WindowState.Minimized;
        }
        /// <summary>
        /// Gets the name of the company.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        public static string GetCompanyName(Assembly assembly = default)
        {
            return GetAssemblyAttribute<AssemblyCompanyAttribute>(assembly)?.Company;
        }
        /// <summary>
        /// Gets the name of the product.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        public static string GetProductName(Assembly assembly = default)
        {
            return GetAssemblyAttribute<AssemblyProductAttribute>(assembly)?.Product;
        }

        private static T GetAssemblyAttribute<T>(Assembly assembly) where T : Attribute
        {
            assembly ??= Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

            return assembly.GetCustomAttributes(typeof(T), false)
                .OfType<T>().FirstOrDefault();
        }
    }
}
