/*
 * Static helpers for the executable name, the main window and a per-user folder layout rooted at
 * LocalApplicationDataDirPath, plus assembly metadata lookups. NetSparkleLoggerWrapper passes
 * NetSparkle's log messages to a Microsoft.Extensions.Logging logger at Information level.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

using MELVINIX.Assets;
using MELVINIX.Core.Enums;

using NetSparkleUpdater.Interfaces;

using UILib.Utils;

using VpnSDK.Common.Helpers;

namespace CyviNor.Helpers
{
	public static class ApplicationHelper
	{
		#region Fields and Constants

		private static CultureInfo _defaultCulture = new("en");

		#endregion

		#region Properties

		public static CultureInfo DefaultCulture => _defaultCulture;

		/// <summary>
		/// Settable, so the root can be moved. Every folder in GetFolderPath except ProductRoot is
		/// built from it.
		/// </summary>
		public static string LocalApplicationDataDirPath
		{
			get;
			set;
		} = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

		#endregion

		#region Methods

		public static string GetAppExeName()
		{
			string appName = Strings.AppNameAlias;
			// Removes spaces, so an alias of "My App" gives "MyApp.exe".
			return appName.Replace(" ", string.Empty) + ".exe";
		}

		public static async Task<Window> GetApplicationWindowAsync()
		{
			return await UIHelper.RunOnDisplayThreadAsync(() => Application.Current?.MainWindow);
		}

		public static bool IsApplicationMinimized()
		{
			// False when there is no application or no main window.
			return Application.Current?.MainWindow?.WindowState is WindowState.Minimized;
		}

		public static string GetFolderPath(AppFolder folder)
		{
			string folderPath = null;
			try
			{
				// With root R, alias A and directory name D, Diagnostics becomes
				// R\A\D\Diagnostics. CacheRoot is R\A, one level higher, and ProductRoot is the
				// install directory, outside R.
				string cacheRootPath = Path.Combine(LocalApplicationDataDirPath, Strings.AppNameAlias, Strings.AppDirectoryName);
				folderPath = folder switch
				{
					AppFolder.BrowserUserData => Path.Combine(cacheRootPath, BrowserUserDataFolderName),
					AppFolder.CacheRoot => Path.Combine(LocalApplicationDataDirPath, Strings.AppNameAlias),
					AppFolder.Diagnostics => Path.Combine(cacheRootPath, DiagnosticsFolderName),
					AppFolder.DomainIcons => Path.Combine(cacheRootPath, DomainIconsFolderName),
					AppFolder.Flags => Path.Combine(cacheRootPath, FlagsFolderName),
					AppFolder.ProductRoot => PathHelper.GetApplicationDirectory(),
					AppFolder.ProductCacheRoot => cacheRootPath,
					AppFolder.Settings => Path.Combine(cacheRootPath, SettingsFolderName),
					AppFolder.WireGuard => Path.Combine(cacheRootPath, WireGuardFolderName),
					_ => null
				};
			}
			catch
			{ }
			// Null for an unmapped folder value or when building the path threw.
			return folderPath;
		}

		public static string GetCompanyName(Assembly assembly = null)
		{
			return GetAssemblyAttribute<AssemblyCompanyAttribute>(assembly)?.Company;
		}

		public static string GetProductName(Assembly assembly = null)
		{
			return GetAssemblyAttribute<AssemblyProductAttribute>(assembly)?.Product;
		}

		private static T GetAssemblyAttribute<T>(Assembly assembly) where T : Attribute
		{
			// With no assembly given, uses the entry assembly, or the executing assembly when
			// there is no entry assembly.
			if (assembly is null)
				assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			// Null when the attribute is absent, which makes the public getters return null.
			return assembly.GetCustomAttributes(typeof(T), false).OfType<T>().FirstOrDefault();
		}

		#endregion

		#region Other

		public const string BrowserUserDataFolderName = "User Data";
		public const string DiagnosticsFolderName = "Diagnostics";
		public const string DomainIconsFolderName = "DomainIconsCache";
		public const string FlagsFolderName = "Flags";
		public const string SettingsFolderName = "Settings";
		public const string WireGuardFolderName = "WireGuard";
		public const string ServerListCacheFileName = "cache.dat";

		#endregion
	}

	#region NetSparkle Logger Wrapper

	internal class NetSparkleLoggerWrapper : ILogger
	{
		private readonly Microsoft.Extensions.Logging.ILogger _logger;

		public NetSparkleLoggerWrapper(Microsoft.Extensions.Logging.ILogger logger)
		{
			_logger = logger;
		}

		public void PrintMessage(string message, params object[] arguments)
		{
			// Written in static form because Microsoft.Extensions.Logging is not imported here,
			// which keeps ILogger in this file meaning NetSparkle's interface. The message is used
			// as a template for the arguments.
			Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, message, arguments);
		}
	}

	#endregion
}
