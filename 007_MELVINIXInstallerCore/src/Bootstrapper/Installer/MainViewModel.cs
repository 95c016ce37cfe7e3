using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Bootstrapper.Installer
{
    /// <summary>
    /// View model of the interactive installer's window: the detected state, the install (or uninstall) button and the progress.
    /// </summary>
    public class MainViewModel : InstallerBase, INotifyPropertyChanged
    {
        private readonly Dispatcher _dispatcher;
        private bool _isDetected;
        private bool _isBusy;
        private int _progress;
        private string _status = string.Empty;

        public MainViewModel(IBootstrapperApplication bootstrapperApplication)
            : base(bootstrapperApplication)
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            InstallCommand = new RelayCommand(Execute, () => _isDetected && !_isBusy);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand InstallCommand { get; }

        public bool IsInstalled => DetectedPackageState == PackageState.Present;

        public string InstallText => IsInstalled ? "Uninstall" : "Install";

        public bool IsBusy
        {
            get => _isBusy;
            private set => SetField(ref _isBusy, value);
        }

        public int Progress
        {
            get => _progress;
            private set => SetField(ref _progress, value);
        }

        public string Status
        {
            get => _status;
            private set => SetField(ref _status, value);
        }

        protected override void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            base.OnDetectPackageComplete(sender, e);
            if (IsValidPackage(e.PackageId))
            {
                _isDetected = true;
                OnPropertyChanged(nameof(IsInstalled));
                OnPropertyChanged(nameof(InstallText));
                RefreshCommand();
            }
        }

        protected override void OnExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            base.OnExecuteProgress(sender, e);
            Progress = e.OverallPercentage;
        }

        protected override void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            base.OnApplyComplete(sender, e);
            Progress = ExitCode == ErrorCode.Succeed ? 100 : Progress;
            Status = ExitCode == ErrorCode.Succeed ? "Completed." : "Failed.";
            IsBusy = false;
            RefreshCommand();
        }

        private async void Execute()
        {
            IsBusy = true;
            Progress = 0;
            RefreshCommand();

            if (IsInstalled)
            {
                Status = "Uninstalling...";
                await UninstallExecuteAsync();
            }
            else
            {
                Status = "Installing...";
                InstallExecute();
            }
        }

        private void RefreshCommand()
        {
            _dispatcher.BeginInvoke(new Action(CommandManager.InvalidateRequerySuggested));
        }

        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private sealed class RelayCommand : ICommand
        {
            private readonly Action _execute;
            private readonly Func<bool> _canExecute;

            public RelayCommand(Action execute, Func<bool> canExecute)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public event EventHandler CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }

            public bool CanExecute(object parameter) => _canExecute();

            public void Execute(object parameter) => _execute();
        }
    }
}
