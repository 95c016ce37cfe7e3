/*
 * Keeps a live, size-limited text view of the application log and provides commands that act on
 * the log files. Each event from AppBase.LogSubject is formatted and queued, and the visible text
 * is rebuilt from the queue; copying puts that text on the clipboard. Opening and clearing both
 * work on AppBase.LogFilesFolder. Clearing asks for confirmation, disables its own command until
 * the dialog is answered, then publishes a notification with the outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using MELVINIX.Assets;
using MELVINIX.Common.Helpers;
using MELVINIX.Core;
using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using CyviNor.Dtos;
using CyviNor.Enums;
using MapControl;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using Serilog.Formatting.Display;
using Logger = Microsoft.Extensions.Logging.ILogger;
using UILib.Utils;
using CyviNor.Events;

namespace CyviNor.Modules.Info.ViewModels
{
    public class DiagnosticsViewModel : BindableBase
    {

        #region Constants

        /// <summary>
        /// Capacity passed to the LogMessages queue, counted in formatted entries.
        /// </summary>
        private const int LogItemsMax = 300;
        /// <summary>
        /// Soft limit on LogText in characters. It is checked before each append, so the text can
        /// go over it by one entry.
        /// </summary>
        private const int LogItemsMaxSize = 150000;

        #endregion

        #region Private Members

        private readonly ITelemetryService _telemetryService;
        private string _logtext;
        private Logger _logger;
        private IDialogService _dialogService;
        private IEventAggregator _eventAggregator;
        /// <summary>
        /// Invariant culture keeps timestamps in one form whatever the user's locale. The template
        /// ends with a newline and then any exception text.
        /// </summary>
        private MessageTemplateTextFormatter formatter = new MessageTemplateTextFormatter("{Timestamp:HH:mm:ss} [{Level}] ({SourceContext}) {Message}{NewLine}{Exception}", CultureInfo.InvariantCulture);
        /// <summary>
        /// Shared by every OnLogEvent call and cleared at its start rather than reallocated.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Backs CanRemoveDiagnosticFiles, which gates RemoveDiagnosticsFilesCommand.
        /// </summary>
        private bool _canCallRemoveDiagnosticFiles = true;

        #endregion

        #region Properties

        public FixedSizeQueue<string> LogMessages { get; } = new FixedSizeQueue<string>(LogItemsMax);

        public DiagnosticsViewModel(ILoggerProvider loggerProvider, IDialogService dialogService, IEventAggregator eventAggregator, ITelemetryService telemetryService)
        {
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(dialogService, nameof(dialogService));
            Guard.Requires.NotNull(eventAggregator, nameof(eventAggregator));
            Guard.Requires.NotNull(telemetryService, nameof(telemetryService));

            _logger = loggerProvider.CreateLogger(nameof(DiagnosticsViewModel));
            _dialogService = dialogService;
            _eventAggregator = eventAggregator;
            _telemetryService = telemetryService;

            CopyLogsCommand = new DelegateCommand(() => CopyLogs());
            OpenDiagnosticsFolderCommand = new DelegateCommand(() => OpenDiagnosticsFolder());
            // ObservesCanExecute re-evaluates the command whenever CanRemoveDiagnosticFiles raises
            // a change, so the bound button follows that flag.
            RemoveDiagnosticsFilesCommand = new DelegateCommand(() => RemoveDiagnosticsFiles()).ObservesCanExecute(() => CanRemoveDiagnosticFiles);

            // Every published log event runs OnLogEvent, which keeps LogText current.
            AppBase.LogSubject.Subscribe(OnLogEvent);
        }

        public string LogText
        {
            get => _logtext;
            set
            {
                SetProperty(ref _logtext, value);
            }
        }

        public DelegateCommand OpenDiagnosticsFolderCommand { get; private set; }

        public bool CanRemoveDiagnosticFiles
        {
            get => _canCallRemoveDiagnosticFiles;
            set
            {
                SetProperty(ref _canCallRemoveDiagnosticFiles, value);
            }
        }

        public DelegateCommand RemoveDiagnosticsFilesCommand { get; private set; }

        public DelegateCommand CopyLogsCommand { get; private set; }

        #endregion

        #region Public Methods

        public void OpenDiagnosticsFolder()
        {
            // Nothing happens when the folder is absent. Telemetry is recorded before the launch,
            // so it counts attempts even when Explorer fails to start.
            if (Directory.Exists(AppBase.LogFilesFolder))
            {
                _telemetryService.RecordEvent("View Diagnostic File");

                try
                {
                    System.Diagnostics.Process.Start("explorer.exe", AppBase.LogFilesFolder);
                }
                catch
                {
                    // Nothing to do
                }
            }
        }

        public void RemoveDiagnosticsFiles()
        {
            // Set first so the command is disabled while the dialog is open. Every path through
            // the callback below sets it back to true.
            CanRemoveDiagnosticFiles = false;

            _dialogService.ShowYesNoDialog(Strings.ConfirmAction, Strings.RemoveDiagnosticsFilesDialogText, false, r =>
            {
                // A No answer, or a log folder that has disappeared in the meantime, re-enables
                // the command and deletes nothing.
                if (!r.Result.Equals(ButtonResult.Yes) || !Directory.Exists(AppBase.LogFilesFolder))
                {
                    CanRemoveDiagnosticFiles = true;
                    return;
                }

                _telemetryService.RecordEvent("Remove Diagnostic File");

                // Migration needed - Legacy folder 'Diagnostics' needs to be removed due to 'Diagnostics' files get removed (confusing for user)
                var legacyDiagFolder = Path.Combine(AppBase.AppFilesFolder, "Logs");
                // A failure here is only logged, so the main log folder is still cleared.
                if (Directory.Exists(legacyDiagFolder))
                {
                    try
                    {
                        Directory.Delete(legacyDiagFolder, true);
                    }
                    catch
                    {
                        _logger.LogWarning("Failed to delete legacy 'Diagnostics' folder.");
                    }
                }

                NotificationMessage msg;
                try
                {
                    // Only files directly in the folder are listed; subfolders and their contents
                    // are kept.
                    var files = Directory.GetFiles(AppBase.LogFilesFolder, "*", SearchOption.TopDirectoryOnly).ToList();
                    // A file that cannot be deleted is skipped silently, so the success message
                    // still shows when some files remain. The error message appears only when
                    // listing the folder throws.
                    files.ForEach(logFile =>
                    {
                        try
                        {
                            File.Delete(logFile);
                        }
                        catch
                        {
                            // Do not have to handle
                        }
                    });
                    msg = new NotificationMessage
                    {
                        IconType = NotificationIconType.Info,
                        Title = Strings.SuccessTitle,
                        Message = Strings.RemoveDiagnosticsFilesSuccessText
                    };
                }
                catch
                {
                    msg = new NotificationMessage
                    {
                        IconType = NotificationIconType.Error,
                        Title = Strings.Error,
                        Message = Strings.RemoveDiagnosticsFilesErrorText
                    };
                }
                // The command is re-enabled after the notification, on both the success and the
                // error path.
                _eventAggregator.GetEvent<NotificationEvent>().Publish(msg);
                CanRemoveDiagnosticFiles = true;
            });
        }

        public void CopyLogs()
        {
            string lockingProcess = null;
            try
            {
                // If the helper throws, the failure is logged as a warning and not rethrown. The
                // locking process name is included when the helper set it.
                ClipboardHelper.Set(LogText, out lockingProcess);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(lockingProcess))
                    _logger.LogWarning("Unable to copy to clipboard, clipboard was locked by process: {lockedProcess}", lockingProcess);
                else
                    _logger.LogWarning("Unable to copy to clipboard");
            }
        }

        private void OnLogEvent(Serilog.Events.LogEvent e)
        {
            using (var sw = new StringWriter())
            {
                // Renders the event through the template into a single string.
                formatter.Format(e, sw);
                LogMessages.Enqueue(sw.ToString());
            }

            // The whole text is rebuilt from the queue on every event, in the queue's enumeration
            // order.
            sb.Clear();
            foreach (var line in LogMessages)
            {
                // The check comes before the append. For example, at 149,990 characters a
                // 200-character entry is still added, giving 150,190; the loop then stops and
                // later entries are left out.
                if (sb.Length >= LogItemsMaxSize) break;
                // Entries that already end in a line feed are appended as they are; all others get
                // a line break added, so entries never run together.
                if (line.EndsWith("\n", StringComparison.InvariantCulture))
                {
                    sb.Append(line);
                }
                else
                {
                    sb.AppendLine(line);
                }
            }
            LogText = sb.ToString();
        }
        #endregion
    }
}
