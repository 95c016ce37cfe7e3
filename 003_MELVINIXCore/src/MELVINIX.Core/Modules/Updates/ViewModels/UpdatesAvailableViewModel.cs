using System;
using System.Linq;
using MELVINIX.Assets;
using MELVINIX.Updates.Interfaces;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace MELVINIX.Core.Modules.Updates.ViewModels
{
    /// <summary>
    /// The "update available" dialog: the new version with its release notes; install now, skip this version or decide later.
    /// </summary>
    public class UpdatesAvailableViewModel : BindableBase, IDialogAware
    {
        private string _version;
        private object _releaseNotes;
        private string _displayName;

        public event Action<IDialogResult> RequestClose;

        public string Title => Strings.UpdaterWindowTitle;

        public string DisplayName
        {
            get => _displayName;
            private set => SetProperty(ref _displayName, value);
        }

        public string Version
        {
            get => _version;
            private set => SetProperty(ref _version, value);
        }

        /// <summary>
        /// The release notes of the app's update (a FlowDocument made by its handler).
        /// </summary>
        public object ReleaseNotes
        {
            get => _releaseNotes;
            private set => SetProperty(ref _releaseNotes, value);
        }

        /// <summary>
        /// Installs the update.
        /// </summary>
        public DelegateCommand InstallCommand => _installCommand ??= new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.OK)));

        /// <summary>
        /// Skips this version: it is not offered again for a while.
        /// </summary>
        public DelegateCommand SkipCommand => _skipCommand ??= new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Ignore)));

        /// <summary>
        /// Closes the dialog; the update is offered again at the next check.
        /// </summary>
        public DelegateCommand RemindLaterCommand => _remindLaterCommand ??= new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));

        private DelegateCommand _installCommand;
        private DelegateCommand _skipCommand;
        private DelegateCommand _remindLaterCommand;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            IUpdateInfo[] updates = null;
            if (parameters?.TryGetValue("Updates", out updates) != true || updates is null || updates.Length == 0)
            {
                return;
            }

            var update = updates.FirstOrDefault(item => item.AppName.Equals(Strings.ApplicationName, StringComparison.OrdinalIgnoreCase)) ?? updates[0];
            DisplayName = update.DisplayName ?? update.AppName;
            Version = update.Version?.ToString();
            ReleaseNotes = update.ReleaseNotes;
        }
    }
}
