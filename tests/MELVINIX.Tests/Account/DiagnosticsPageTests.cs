using CyviNor.Dtos;
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Modules.Info.ViewModels;
using MELVINIX.Assets;
using MELVINIX.Common.Abstractions;
using MELVINIX.Common.Helpers;
using MELVINIX.Core;
using Prism.Events;
using Prism.Services.Dialogs;
using Serilog;
using Xunit;
using static MELVINIX.Tests.LinkChecker.LinkCheckerTestKit;

namespace MELVINIX.Tests.Account;

/// <summary>
/// The diagnostics page (DiagnosticsViewModel): the live log fed by the program's log subject, and deleting the log files.
/// </summary>
public class DiagnosticsPageTests
{
    // Writes to the program's log subject as the program's logger does (WriteTo.Observers); never disposed, as disposing
    // would complete the shared subject.
    private static readonly ILogger ProgramLog = new LoggerConfiguration()
        .MinimumLevel.Verbose()
        .WriteTo.Observers(events => events.Subscribe(AppBase.LogSubject))
        .CreateLogger();

    static DiagnosticsPageTests()
    {
        ApplicationHelper.Initialize(new TestApplicationInfo());
    }

    [WindowsDesktopFact]
    public void LogLinesWrittenAfterThePageOpens_AppearOnIt()
    {
        var page = new DiagnosticsViewModel(Logs, new AnsweringDialogs(ButtonResult.Yes), new EventAggregator(), new RecordingTelemetry());
        string line = "diagnostics line " + Guid.NewGuid().ToString("N");
        Assert.DoesNotContain(line, page.LogText ?? string.Empty);

        ProgramLog.ForContext("SourceContext", "AccountTests").Warning("{Line}", line);

        Assert.Contains(line, page.LogText);
        Assert.Contains("[Warning] (AccountTests)", page.LogText);
    }

    [WindowsDesktopFact]
    public void DeletingLogs_OnYes_EmptiesTheLogFolder()
    {
        string folder = LogFolderWithFiles();
        var events = new EventAggregator();
        NotificationMessage notice = null;
        events.GetEvent<NotificationEvent>().Subscribe(message => notice = message);
        var page = new DiagnosticsViewModel(Logs, new AnsweringDialogs(ButtonResult.Yes), events, new RecordingTelemetry());

        page.RemoveDiagnosticsFilesCommand.Execute();

        Assert.Empty(Directory.GetFiles(folder));
        Assert.Equal(NotificationIconType.Info, notice.IconType);
        Assert.Equal(Strings.RemoveDiagnosticsFilesSuccessText, notice.Message);
        Assert.True(page.CanRemoveDiagnosticFiles);
    }

    [WindowsDesktopFact]
    public void DeletingLogs_OnNo_KeepsThem()
    {
        string folder = LogFolderWithFiles();
        var page = new DiagnosticsViewModel(Logs, new AnsweringDialogs(ButtonResult.No), new EventAggregator(), new RecordingTelemetry());

        page.RemoveDiagnosticsFilesCommand.Execute();

        Assert.Equal(2, Directory.GetFiles(folder).Length);
        Assert.True(page.CanRemoveDiagnosticFiles);
    }

    private static string LogFolderWithFiles()
    {
        string folder = AppBase.LogFilesFolder;
        Directory.CreateDirectory(folder);
        foreach (string file in Directory.GetFiles(folder))
        {
            File.Delete(file);
        }

        File.WriteAllText(Path.Combine(folder, "MELVINIX.log"), "a log line");
        File.WriteAllText(Path.Combine(folder, "MELVINIX_001.log"), "an older log line");
        return folder;
    }

    /// <summary>
    /// Answers every dialog with the given button, as the user would.
    /// </summary>
    private sealed class AnsweringDialogs : IDialogService
    {
        private readonly ButtonResult _answer;

        public AnsweringDialogs(ButtonResult answer)
        {
            _answer = answer;
        }

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback) => callback?.Invoke(new DialogResult(_answer));

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback) => callback?.Invoke(new DialogResult(_answer));
    }

    private sealed class TestApplicationInfo : IApplicationInfoProvider
    {
        public string ApplicationName => Strings.ApplicationName;
        public string AppDirectoryName => "Tests";
        public string Company => "MELVINIX";
        public string ThreatProtectionAppName => Strings.ThreatProtectionAppName;
    }
}
