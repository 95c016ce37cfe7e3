/*
 * Downloads the WebView2 runtime installer to the temp folder, runs it silently and reports the
 * outcome. The command sets IsInstalling, which also drives its CanExecute, then awaits
 * InstallMicrosoftEdgeWebview2Async. That method moves ButtonTextKey through the download and
 * install phases and returns true only when the installer exits with code zero. On success a
 * WebView2StatusCode.Success event is published through the event aggregator, and on false an
 * error dialog is shown. Afterwards the finally block restores IsInstalling and the button text,
 * and the downloaded file is deleted after each attempt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CyviNor.Enums;
using CyviNor.Helpers;
using MELVINIX.Assets;
using CyviNor.Utils;
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Helpers;
using MELVINIX.Services.Dialogs.Dtos;
using MELVINIX.Telemetry.Interfaces;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using UILib.Utils;

namespace CyviNor.Modules.Browser.ViewModels;

public class BrowserRuntimeInstallerViewModel : BindableProperty
{
    /// <summary>
    /// The installer is always saved under this fixed name in the temp folder, so each attempt
    /// writes to the same path and then deletes it.
    /// </summary>
    private const string InstallerFileName = "MicrosoftEdgeWebview2Setup.exe";
    /// <summary>
    /// Passed as the timeout argument of DownloadHelper.DownloadByUrl.
    /// </summary>
    private const int TimeOut = 5;
    private readonly ILogger _logger;
    private readonly IEventAggregator _aggregator;
    private readonly IDialogService _dialogService;
    private readonly ITelemetryService _telemetryService;

    public BrowserRuntimeInstallerViewModel(ILoggerProvider loggerProvider,
        IEventAggregator aggregator,
        IDialogService dialogService,
        ITelemetryService telemetryService)
    {
        Guard.Requires.NotNull(loggerProvider);
        Guard.Requires.NotNull(aggregator);
        Guard.Requires.NotNull(dialogService);
        Guard.Requires.NotNull(telemetryService);

        _logger = loggerProvider.CreateLogger("BrowserRuntimeInstallerViewModel");
        _aggregator = aggregator;
        _dialogService = dialogService;
        _telemetryService = telemetryService;

        // ButtonTextKey holds a resource key name rather than display text, and it starts at the
        // install prompt.
        ButtonTextKey = nameof(Strings.InstallNow);
    }

    public string? ButtonTextKey
    {
        get => Get<string>();
        set => Set(value);
    }

    /// <summary>
    /// Both the early-return check inside the command and the CanExecute predicate read this flag.
    /// </summary>
    public bool IsInstalling
    {
        get => Get<bool>();
        set => Set(value);
    }

    private DelegateCommand? _installWebView2RuntimeCommand;

    public DelegateCommand InstallWebView2RuntimeCommand => _installWebView2RuntimeCommand ??=
        new DelegateCommand(async () =>
        {
            try
            {
                // CanExecute already blocks bound controls, but a direct Execute call skips
                // CanExecute, so the flag is checked again here.
                if (IsInstalling)
                {
                    _logger.LogInformation("WebView2 runtime installation is currently in progress.");
                    return;
                }

                // The flag is set and CanExecuteChanged raised before the first await, so bound
                // controls disable before the download starts.
                IsInstalling = true;
                InstallWebView2RuntimeCommand.RaiseCanExecuteChanged();
                var isSuccess = await InstallMicrosoftEdgeWebview2Async();
                if (isSuccess)
                {
                    _logger.LogInformation("WebView2 installation completed successfully.");
                    _aggregator.GetEvent<PubSubEvent<WebView2StatusCode>>()
                        .Publish(WebView2StatusCode.Success);
                }
                else
                {
                    _logger.LogError("WebView2 installation failed.");
                    // A false result can come from a failed download, a nonzero exit code or an
                    // exception caught inside the helper, and each of these leads to this dialog.
                    ShowErrorDialog();
                }
            }
            catch (Exception ex)
            {
                // The install helper catches its own exceptions, so this path covers failures in
                // publishing the event or showing the dialog, and no dialog is shown for it.
                _logger.LogError(ex, "Error while installing EdgeWebView2.");
                _telemetryService.RecordException(ex);
            }
            finally
            {
                // Restores the idle state and the install prompt, then re-enables the command.
                IsInstalling = false;
                ButtonTextKey = nameof(Strings.InstallNow);
                InstallWebView2RuntimeCommand.RaiseCanExecuteChanged();
            }
        }, () => !IsInstalling);

    private async Task<bool> InstallMicrosoftEdgeWebview2Async()
    {
        var tempFile = Path.Combine(Path.GetTempPath(), InstallerFileName);
        try
        {
            ButtonTextKey = nameof(Strings.DownloadingWithEllipsis);
            // When the download reports false, nothing is run, and the finally block still removes
            // any file left at the path.
            if (!await DownloadHelper.DownloadByUrl(TimeOut, Strings.MicrosoftEdgeWebview2SetupUrl, tempFile))
                return false;

            ButtonTextKey = nameof(Strings.InstallingProcess);
            // For example, exit code 0 returns true, while any other code, such as 1, is logged,
            // recorded as telemetry and returns false.
            var exitCode = await ProcessUtils.StartProcessAsync(tempFile, "/silent /install", useShellExecute: true);
            if (exitCode != 0)
            {
                _logger.LogError($"Process failed with exit code {exitCode}. File: {tempFile}");
                _telemetryService.RecordMessage($"Process failed with exit code {exitCode}");
            }
            return exitCode == 0;
        }
        catch (TimeoutException tex)
        {
            // This handler is placed before the general one so a timeout gets its own log message,
            // and both handlers return false.
            _logger.LogError(tex, "Timeout exception while installing EdgeWebView2.");
            _telemetryService.RecordException(tex);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while installing EdgeWebView2.");
            _telemetryService.RecordException(ex);
            return false;
        }
        finally
        {
            try
            {
                // Errors while deleting are swallowed, so cleanup cannot replace the method's
                // return value with an exception.
                if (File.Exists(tempFile))
                    File.Delete(tempFile);
            }
            catch
            {
                // ignored
            }
        }
    }

    private void ShowErrorDialog()
    {
        var actions = new List<DialogAction>
        {
            DialogActionHelper.CloseButton()
        };
        _dialogService.ShowDialog(Strings.SecureBrowser, Strings.RuntimeInstallationFailed, false,
            actions);
    }
}
