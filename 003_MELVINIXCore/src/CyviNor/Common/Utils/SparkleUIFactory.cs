/*
 * Connects the NetSparkle updater to this app's own UI by implementing IUIFactory with the app's
 * windows, message boxes and notification event. Init resolves the dialog service and event
 * aggregator from the app's DryIoc container into static fields, and the message and notification
 * paths read those fields later, so Init has to run first. Creating the checking, progress or
 * update window sets the shell busy state to true, while the up-to-date and appcast-error paths
 * set it back to false. CreateUpdateAvailableWindow reads the extended appcast data of the newest
 * update to decide whether to show the dialog and which driver versions the update carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using DryIoc;

using MELVINIX.Assets;
using MELVINIX.Core;

using CyviNor.Dtos;
using CyviNor.Events;
using CyviNor.ViewModels;
using CyviNor.Views;

using NetSparkleUpdater;
using NetSparkleUpdater.Interfaces;

using Prism.DryIoc;
using Prism.Events;
using Prism.Services.Dialogs;

using VpnSDK.Enums;

using NotificationIconType = CyviNor.Enums.NotificationIconType;

namespace CyviNor.Common.Utils
{
	public class SparkleUIFactory : IUIFactory
	{
		#region Fields and Constants

		private static IDialogService _dialogService;
		private static IEventAggregator _eventAggregator;

		#endregion

		#region Properties

		public bool HideReleaseNotes { get; set; }

		public bool HideSkipButton { get; set; }

		public bool HideRemindMeLaterButton { get; set; }

		public string ReleaseNotesHTMLTemplate { get; set; }

		public string AdditionalReleaseNotesHeaderHTML { get; set; }

		#endregion

		#region Methods

		/// <summary>
		/// Makes the main window the owner when there is one. With no main window it centers on
		/// screen and returns before copying the icon. A minimized owner is restored so that
		/// CenterOwner places the dialog over a visible window.
		/// </summary>
		public static void SetWindowOwner(Window window)
		{
			window.Owner = Application.Current?.MainWindow;
			if (window.Owner is null)
			{
				window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				return;
			}
			window.Icon = window.Owner.Icon;
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			if (window.Owner.WindowState == WindowState.Minimized)
			{
				window.Owner.WindowState = WindowState.Normal;
			}
		}

		public bool CanShowToastMessages(SparkleUpdater sparkle)
		{
			return true;
		}

		/// <summary>
		/// Busy state goes on here and is cleared again when the progress window closes.
		/// </summary>
		public IDownloadProgress CreateProgressWindow(SparkleUpdater sparkle, AppCastItem item)
		{
			ShellViewModel.SetShellBusyState(true);
			var model = new DownloadProgressWindowViewModel(sparkle) { ItemToDownload = item };
			return new DownloadProgressWindow(model);
		}

		public IUpdateAvailable CreateUpdateAvailableWindow(SparkleUpdater sparkle, List<AppCastItem> updates, bool isUpdateAlreadyDownloaded = false)
		{
			// Stays true when the handler is not an XMLCustomAppCast or there are no updates, so
			// the dialog is shown in those cases.
			bool showUpdateWindow = true;
			UpdateDialog updateWindow = null;

			var supportedDrivers = new Dictionary<Driver, Version>();

			if (sparkle.AppCastHandler is XMLCustomAppCast customAppCast && updates.Any())
			{
				// Sorts by parsed Version rather than by string, so "1.10.0" ranks above "1.9.2".
				AppCastItem latestUpdate = updates.OrderByDescending(e => new Version(e.Version)).First();

				AppCastItemEx customItem = customAppCast.GetExtendedProperties(latestUpdate);

				// If the newest item has no extended data, customItem is null and both tests give
				// false. The dialog is then hidden and null is returned.
				showUpdateWindow = customItem?.AlwaysShowUpdate == true || (customItem?.IsSupportedOS(Environment.OSVersion.Version) ?? false);
				if (customItem?.DriverVersionsInUpdate?.Any() == true)
				{
					foreach (KeyValuePair<string, Version> driverVersion in customItem.DriverVersionsInUpdate)
					{
						// Keys are matched to Driver names ignoring case, and keys that do not
						// parse are skipped. Two keys that parse to the same driver make Add
						// throw.
						if (Enum.TryParse(driverVersion.Key, ignoreCase: true, out Driver driver))
						{
							supportedDrivers.Add(driver, driverVersion.Value);
						}
					}
				}
			}

			if (showUpdateWindow)
			{
				// A fresh id is created for each dialog that is shown. Both the SparkleUpdaterEx
				// and the dialog get the same id, so they refer to the same update.
				Guid updateId = Guid.NewGuid();

				if (sparkle is SparkleUpdaterEx sparkleEx)
				{
					sparkleEx.UpdateId = updateId;
					sparkleEx.DriverVersionsInUpdate = supportedDrivers;
				}

				updateWindow = new UpdateDialog(sparkle.AppCastHandler, updates, updateId);
				ShellViewModel.SetShellBusyState(true);
			}
			return updateWindow;
		}

		public void Init(SparkleUpdater sparkle)
		{
			// Returns quietly if the app is not an AppBase or has no container, and the static
			// fields keep their earlier values.
			if (Application.Current is not AppBase app) 
				return;

			var container = app.Container.GetContainer();
			if (container is null)
				return;

			_dialogService = container.Resolve<IDialogService>();
			_eventAggregator = container.Resolve<IEventAggregator>();
		}

		/// <summary>
		/// Failing to download the appcast and failing to download the update both lead to the same
		/// error path.
		/// </summary>
		public void ShowCannotDownloadAppcast(SparkleUpdater sparkle, string appcastUrl) => ShowAppCastError();

		public ICheckingForUpdates ShowCheckingForUpdates(SparkleUpdater sparkle)
		{
			ShellViewModel.SetShellBusyState(true);
			ShowNotification(Strings.UpdaterWindowTitle, Strings.CheckingForUpdates, NotificationIconType.NoIcon);
			return new CheckingForUpdates();
		}

		public void ShowDownloadErrorMessage(SparkleUpdater sparkle, string message, string appcastUrl) => ShowAppCastError();

		public void ShowToast(SparkleUpdater sparkle, List<AppCastItem> updates, Action<List<AppCastItem>> clickHandler)
		{
		}

		public void ShowUnknownInstallerFormatMessage(SparkleUpdater sparkle, string downloadFileName)
		{
		}

		public void ShowVersionIsSkippedByUserRequest(SparkleUpdater sparkle)
		{
		}

		/// <summary>
		/// Clears the busy state, posts a notification only if no window is active, then always
		/// shows a message box.
		/// </summary>
		public void ShowVersionIsUpToDate(SparkleUpdater sparkle)
		{
			ShellViewModel.SetShellBusyState(false);
			ShowNotification(Strings.UpdaterWindowTitle, Strings.ShowVersionIsUpToDateText, NotificationIconType.Info);
			_dialogService.ShowMessageBox(Strings.UpdaterWindowTitle, Strings.ShowVersionIsUpToDateText);
		}

		public void Shutdown(SparkleUpdater sparkle)
		{
		}

		private void ShowAppCastError()
		{
			ShellViewModel.SetShellBusyState(false);
			ShowNotification(Strings.UpdaterWindowTitle, Strings.ShowCannotDownloadAppcastText, NotificationIconType.Error);
			_dialogService.ShowMessageBox(Strings.UpdaterWindowTitle, Strings.ShowCannotDownloadAppcastText);
		}

		private void ShowNotification(string title, string message, NotificationIconType icon)
		{
			// When there is no application or no window is active, a notification event is
			// published. When a window is active, only the caller's message box is shown.
			var activeWindow = Application.Current?.Windows?.OfType<Window>().FirstOrDefault(x => x.IsActive);
			if (activeWindow is null)
			{
				_eventAggregator.GetEvent<NotificationEvent>().Publish(new NotificationMessage { Title = title, Message = message, IconType = icon });
			}
		}

		#endregion
	}
}
