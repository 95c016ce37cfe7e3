using System;
using MELVINIX.Assets;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Infrastructure;
using MELVINIX.Updates.Interfaces;
using MELVINIX.Updates.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using UILib.Utils;

namespace MELVINIX.Core.Modules.Updates.ViewModels
{
    /// <summary>
    /// The download dialog: progress of the update's download; closes when it is done, offers a retry when it failed; cancel stops it.
    /// </summary>
    public class DownloadProgressViewModel : BindableBase, IDialogAware
    {
        private ProgressReporter<DownloadProgressEventArgs> _progressReporter;
        private string _downloadingTitle;
        private string _progressText;
        private int _progressPercentage;
        private bool _isFailed;

        public event Action<IDialogResult> RequestClose;

        public string Title => Strings.UpdaterWindowTitle;

        public string DownloadingTitle
        {
            get => _downloadingTitle;
            private set => SetProperty(ref _downloadingTitle, value);
        }

        public string ProgressText
        {
            get => _progressText;
            private set => SetProperty(ref _progressText, value);
        }

        public int ProgressPercentage
        {
            get => _progressPercentage;
            private set => SetProperty(ref _progressPercentage, value);
        }

        /// <summary>
        /// The download failed: the retry button shows.
        /// </summary>
        public bool IsFailed
        {
            get => _isFailed;
            private set => SetProperty(ref _isFailed, value);
        }

        public DelegateCommand CancelCommand => _cancelCommand ??= new DelegateCommand(() =>
        {
            _progressReporter?.Cancel();
            Close(ButtonResult.Cancel);
        });

        public DelegateCommand RetryCommand => _retryCommand ??= new DelegateCommand(() => Close(ButtonResult.Retry));

        private DelegateCommand _cancelCommand;
        private DelegateCommand _retryCommand;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
            if (_progressReporter != null)
            {
                _progressReporter.ProgressChanged -= OnProgressChanged;
            }
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters?.TryGetValue("UpdateInfo", out IUpdateInfo updateInfo) == true && updateInfo != null)
            {
                DownloadingTitle = $"{Strings.DownloadingWithEllipsis} {updateInfo.DisplayName ?? updateInfo.AppName} {updateInfo.Version}";
            }

            if (parameters?.TryGetValue("ProgressReporter", out IProgress<DownloadProgressEventArgs> reporter) == true)
            {
                _progressReporter = reporter as ProgressReporter<DownloadProgressEventArgs>;
                if (_progressReporter != null)
                {
                    _progressReporter.ProgressChanged += OnProgressChanged;
                }
            }
        }

        private void OnProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            switch (e.Status)
            {
                case OperationPhase.InProgress:
                    IsFailed = false;
                    ProgressPercentage = e.ProgressPercentage;
                    ProgressText = e.TotalBytesToReceive > 0
                        ? $"{e.ProgressPercentage}% ({e.BytesReceived / (1024 * 1024)} / {e.TotalBytesToReceive / (1024 * 1024)} MB)"
                        : $"{e.ProgressPercentage}%";
                    break;

                case OperationPhase.Completed:
                    ProgressPercentage = 100;
                    Close(ButtonResult.OK);
                    break;

                case OperationPhase.Failed:
                    IsFailed = true;
                    ProgressText = e.Error?.Message;
                    break;

                case OperationPhase.Cancelled:
                    Close(ButtonResult.Cancel);
                    break;
            }
        }

        private void Close(ButtonResult result)
        {
            UIHelper.RunOnDisplayThread(() => RequestClose?.Invoke(new DialogResult(result)));
        }
    }
}
