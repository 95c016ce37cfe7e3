/*
 * Modal window that shows NetSparkle download progress, forwards each progress report to its view
 * model, and runs a DispatcherTimer watchdog. Each second it compares the time since the last data
 * arrived against two limits. Past 5 seconds the bar turns indeterminate. Past 60 seconds it
 * reports a failed completion and shows an error, which stops the timer. The flag
 * _didCallDownloadProcessCompletedHandler means closing reports a false completion only when no
 * other path has already reported. Closing also clears the shell busy state that the factory set.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using CyviNor.Behaviors;

using NetSparkleUpdater;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

using VpnSDK.Common.Objects;

namespace CyviNor.ViewModels
{
	public partial class DownloadProgressWindow : Window, IDownloadProgress
	{
		#region Fields and Constants

		public event DownloadInstallEventHandler DownloadProcessCompleted;

		/// <summary>
		/// Set by every path that raises DownloadProcessCompleted, so the Closing handler does not
		/// raise it a second time.
		/// </summary>
		private bool _didCallDownloadProcessCompletedHandler;

		private const double DownloadProgressCheckIntervalSeconds = 1;
		private const double DownloadTimeoutSeconds = 60;
		private const double DownloadWaitTimeoutSeconds = 5;

		private readonly DownloadProgressWindowViewModel _dataContext;

		private DispatcherTimer _progressCheckTimer;
		/// <summary>
		/// Refreshed on each progress report and when the timer starts. The watchdog measures from
		/// this time.
		/// </summary>
		private DateTime _lastDownloadTime;

		#endregion

		#region Constructor(s)

		public DownloadProgressWindow(DownloadProgressWindowViewModel viewModel)
		{
			InitializeComponent();

			DataContext = _dataContext = viewModel;
			Common.Utils.SparkleUIFactory.SetWindowOwner(this);

			DownloadingTitle.Focus();
			CancelButton.Focus();

			InitDownloadProgressCheckTimer();
		}

		#endregion

		#region Event Handlers

		private void DownloadProgressWindow_Closing(object sender, CancelEventArgs e)
		{
			// Unsubscribes itself, so this handler body runs at most once per window.
			Closing -= DownloadProgressWindow_Closing;
			_progressCheckTimer?.Stop();

			ShellViewModel.SetShellBusyState(false);

			if (_didCallDownloadProcessCompletedHandler == false)
			{
				_didCallDownloadProcessCompletedHandler = true;
				DownloadProcessCompleted?.Invoke(this, new DownloadInstallEventArgs(false));
			}
		}

		#endregion

		#region Methods

		public void Show(bool isOnMainThread)
		{
			// The flag is ignored and the window is always shown modally, blocking until it
			// closes.
			ShowDialog();
		}

		void IDownloadProgress.OnDownloadProgressChanged(object sender, ItemDownloadProgressEventArgs e)
		{
			OnDownloadProgressChanged(e.BytesReceived, e.TotalBytesToReceive, e.ProgressPercentage);
		}

		protected void OnDownloadProgressChanged(long bytesReceived, long totalBytesToReceive, int percentage)
		{
			_lastDownloadTime = DateTime.Now;
			if (_dataContext is not null)
				_dataContext.UpdateProgress(bytesReceived, totalBytesToReceive, percentage);
		}

		private void InitDownloadProgressCheckTimer()
		{
			_progressCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(DownloadProgressCheckIntervalSeconds) };
			_progressCheckTimer.Tick += (_, _) =>
			{
				// For example, 7 seconds since the last data makes the bar indeterminate without a
				// timeout, and 61 seconds also raises the timeout.
				double secondsSinceLastDataReceived = (DateTime.Now - _lastDownloadTime).TotalSeconds;

				DownloadProgressBar.IsIndeterminate = (secondsSinceLastDataReceived > DownloadWaitTimeoutSeconds);
				if (secondsSinceLastDataReceived > DownloadTimeoutSeconds)
				{
					_didCallDownloadProcessCompletedHandler = true;
					DownloadProcessCompleted?.Invoke(this, new DownloadInstallEventArgs(false));
					// DisplayErrorMessage stops the timer, so a timeout is reported only once.
					DisplayErrorMessage($"Error: No data received for {DownloadTimeoutSeconds} seconds");
				}
			};

			_lastDownloadTime = DateTime.Now;
			_progressCheckTimer.Start();
		}

		#endregion

		#region Other Event Handlers

		private void OnCloseClick(object sender, RoutedEventArgs e)
		{
			// Close then fires Closing, which reports a false completion unless one was already
			// reported.
			_dataContext?.TrackAction("Cancelled", output: true, notify: true);
			Close();
		}

		private void OnActionButtonClick(object sender, RoutedEventArgs e)
		{
			_didCallDownloadProcessCompletedHandler = true;
			// Passes true only when the view model exists and is no longer downloading. It then
			// closes this window and its owner.
			DownloadProcessCompleted?.Invoke(this, new DownloadInstallEventArgs(!(_dataContext?.IsDownloading ?? true)));
			Close();
			Owner.Close();
		}

		private async void OnRetryButtonClick(object sender, RoutedEventArgs e)
		{
			_dataContext?.TrackAction("Retry", output: true);
			// The window closes first, and then the view model starts a new download.
			Close();

			if (_dataContext is not null)
				await _dataContext.DownloadUpdate();
		}

		#endregion

		#region IDownloadProgress Implementation

		/// <summary>
		/// Does nothing when NetSparkle asks the window to close.
		/// </summary>
		void IDownloadProgress.Close()
		{
		}

		/// <summary>
		/// Stops the watchdog, marks the failure on the view model, and enables and focuses Retry.
		/// Always returns true.
		/// </summary>
		public bool DisplayErrorMessage(string errorMessage)
		{
			_progressCheckTimer.Stop();
			if (_dataContext is not null)
			{
				_dataContext.TrackAction($"Download failed: {errorMessage}", output: true);
				_dataContext.HandleError();
				RetryButton.IsEnabled = true;
				RetryButton.Focus();
				TextAutomationPeerBehaviour.SetNotifyText(DownloadingTitle, _dataContext.DownloadingTitle);
			}
			return true;
		}

		/// <summary>
		/// A valid file reports a false completion and closes the window. An invalid file leaves
		/// the window open with the view model's finished state updated.
		/// </summary>
		public void FinishedDownloadingFile(bool isDownloadedFileValid)
		{
			_progressCheckTimer.Stop();
			_dataContext?.SetFinishedDownloading(isDownloadedFileValid);

			if (isDownloadedFileValid)
			{
				_didCallDownloadProcessCompletedHandler = true;
				DownloadProcessCompleted?.Invoke(this, new DownloadInstallEventArgs(false));
				Close();
			}
		}

		public void SetDownloadAndInstallButtonEnabled(bool shouldBeEnabled)
		{
			ActionButton.IsEnabled = shouldBeEnabled;
		}

		#endregion
	}
}
