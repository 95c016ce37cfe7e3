using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Bootstrapper;
using CyviNor.Enums;
using CyviNor.Services;
using CyviNor.Settings;
using MELVINIX.Assets;
using MELVINIX.Common.Abstractions;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Core.Modules.Updates.Handlers;
using MELVINIX.Core.Modules.Updates.Services;
using MELVINIX.Core.Services;
using MELVINIX.Core.Settings;
using MELVINIX.Updates;
using MELVINIX.Updates.Enums;
using MELVINIX.Updates.Interfaces;
using MELVINIX.Updates.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Prism.Events;
using Prism.Services.Dialogs;
using VpnSDK;
using VpnSDK.Interfaces;
using Xunit;
using InstallerDriver = MELVINIX.Installer.Core.Installer.Driver;

namespace MELVINIX.Tests.AppUpdates;

/// <summary>
/// The apps the update module configures (AppUpdateConfigurationProvider) checked by AppUpdateService against a feed
/// served on 127.0.0.1, with the program's VPN handler. The test stands in for the update dialogs (AppUpdateUIHandler,
/// a WPF window) where the user would answer.
/// </summary>
public class AppUpdateFlowTests
{
    private static readonly Version AppVersion = ApplicationHelper.GetProductVersion();

    static AppUpdateFlowTests()
    {
        ApplicationHelper.Initialize(new TestApplicationInfo());
    }

    [Fact]
    public async Task NewerAppVersion_MovesTheVpnHandlerToItsDownload()
    {
        var newer = new Version(AppVersion.Major + 1, 0, 0);
        using var feed = new FeedServer(newer, supportedOs: true);
        var run = await RunCheckAsync(feed);

        Assert.Equal(AppUpdateState.DownloadInitiated, run.End);
        var update = Assert.IsAssignableFrom<IUpdateInfo>(run.EndArgs);
        Assert.Equal(Strings.ApplicationName, update.AppName);
        Assert.Equal(newer, update.Version);
        Assert.Contains(UpdateCheckOutcome.UserAccepted, run.Outcomes);
        Assert.Equal(1, feed.Hits);
    }

    [Fact]
    public async Task EqualAppVersion_IsUpToDate()
    {
        using var feed = new FeedServer(AppVersion, supportedOs: true);
        var run = await RunCheckAsync(feed);

        Assert.Equal(AppUpdateState.NoUpdateAvailable, run.End);
        Assert.DoesNotContain(AppUpdateState.DownloadInitiated, run.States);
        Assert.Empty(run.Outcomes);
    }

    [Fact]
    public async Task UpdateForAnotherWindowsVersion_FailsValidation()
    {
        using var feed = new FeedServer(new Version(AppVersion.Major + 1, 0, 0), supportedOs: false);
        var run = await RunCheckAsync(feed);

        Assert.Equal(AppUpdateState.ValidationFailed, run.End);
        Assert.Equal(ValidationError.UnsupportedOperatingSystem, ((object[])run.EndArgs).Last());
        Assert.DoesNotContain(AppUpdateState.DownloadInitiated, run.States);
    }

    [Fact]
    public async Task InstallerArguments_AreReadBackByTheInstallersParser()
    {
        var newer = new Version(AppVersion.Major + 1, 2, 3);
        using var feed = new FeedServer(newer, supportedOs: true);
        var run = await RunCheckAsync(feed);
        var update = (IUpdateInfo)run.EndArgs;

        string[] args = SplitWindowsArguments(run.VpnHandler.GetInstallerArguments(update, "10,20"));

        // Burn reads the process command line with Windows' rules; every switch after the folder must arrive
        Assert.Equal(CommandLineArgumentType.FromSparkleUpdater, CommandLineParser.ParseStringArgumentsToEnum(args));
        Assert.Equal(ApplicationHelper.GetFolderPath(AppFolder.ProductRoot).TrimEnd('\\') + "\\", CommandLineParser.GetInstalledDirectory(args));
        Assert.Equal(update.Id.ToString(), CommandLineParser.GetUpdateId(args, string.Empty));
        Assert.Equal(newer, CommandLineParser.GetProductVersion(args, new Version()));
        // the feed names newer TAP and callout drivers (none is installed here): the installer's flags for those two
        Assert.Equal(InstallerDriver.OpenVPNTap | InstallerDriver.Callout, (InstallerDriver)int.Parse(CommandLineParser.GetUpdateDriver(args, "7")));
        Assert.Contains("/POSITION=10,20", args);
    }

    [Fact]
    public async Task AgentInstalledVersion_ReachesTheAppsProductSuite()
    {
        using var feed = new FeedServer(AppVersion, supportedOs: true);
        var urls = new UrlSettings { VpnStableFeedUrl = feed.Url, VpnBetaFeedUrl = feed.Url, VpnAlphaFeedUrl = feed.Url, VpnInternalBetaFeedUrl = feed.Url };
        var service = new AppUpdateService(NullLoggerProvider.Instance) { UpdateChannel = UpdateChannel.Stable };
        foreach (AppMonitorInfo app in new AppUpdateConfigurationProvider(urls, NullLoggerProvider.Instance, null, null).GetAppMonitorInfos())
        {
            service.Add(app);
        }

        async Task<VersionCheckStatus> AgentStatusAsync() => (await service.GetAllUpdateItemsAsync(Strings.ApplicationName, UpdateChannel.Stable))
            .Single().ProductSuitInfo.GetProduct(Strings.ThreatProtectionAppName).Status;

        // The feed's suite names the agent 2.0.0: without its installed version the agent counts as outdated
        Assert.Equal(VersionCheckStatus.Outdated, await AgentStatusAsync());
        service.SetInstalledVersion(Strings.ThreatProtectionAppName, new Version(2, 0, 0));

        Assert.Equal(VersionCheckStatus.AlreadyUpToDate, await AgentStatusAsync());
        Assert.Equal(new Version(2, 0, 0), service.GetMonitoredAppStatus().Single(status => status.Name == Strings.ThreatProtectionAppName).InstalledVersion);
    }

    private sealed record Run(AppUpdateState End, object EndArgs, IReadOnlyCollection<AppUpdateState> States, IReadOnlyCollection<UpdateCheckOutcome> Outcomes, VpnAppUpdateHandler VpnHandler);

    private static async Task<Run> RunCheckAsync(FeedServer feed)
    {
        var logs = NullLoggerProvider.Instance;
        var events = new EventAggregator();
        var outcomes = new ConcurrentQueue<UpdateCheckOutcome>();
        events.GetEvent<PubSubEvent<UpdateCheckOutcome>>().Subscribe(outcomes.Enqueue, true);
        var sdk = new SDKBuilder<ISDKInternal>().Create();
        var vpnHandler = new VpnAppUpdateHandler(new NoDialogs(), logs, new NoSettings(), sdk, new UpdateCheckNotificationService(events, logs));
        var urls = new UrlSettings { VpnStableFeedUrl = feed.Url, VpnBetaFeedUrl = feed.Url, VpnAlphaFeedUrl = feed.Url, VpnInternalBetaFeedUrl = feed.Url };

        var service = new AppUpdateService(logs) { UpdateChannel = UpdateChannel.Stable };
        foreach (AppMonitorInfo app in new AppUpdateConfigurationProvider(urls, logs, vpnHandler, null).GetAppMonitorInfos())
        {
            service.Add(app);
        }

        var states = new ConcurrentQueue<AppUpdateState>();
        var end = new TaskCompletionSource<(AppUpdateState, object)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The user confirms the update dialog (shown with the release notes the VPN handler adds through WPF)
        service.RegisterStateHandler(AppUpdateState.CheckFinished, AppUpdateState.UpdateAvailable, (_, _, args) =>
            Task.FromResult(new StateActionResult(true, AppUpdateState.UpdateConfirmed, ((AppUpdateContext[])args).Select(c => c.LatestUpdate).ToArray())),
            HandlerPriority.VeryHigh);
        // The dialogs' own steps, after the apps' handlers (as the module registers AppUpdateUIHandler)
        service.RegisterStateHandler(StateOrchestrator.AnyState, StateOrchestrator.AnyState, (_, state, args) =>
        {
            states.Enqueue(state);
            AppUpdateState? next = state switch
            {
                AppUpdateState.CheckFinished => ((AppUpdateContext[])args).Length > 0 ? AppUpdateState.UpdateAvailable : AppUpdateState.NoUpdateAvailable,
                AppUpdateState.UpdateConfirmed => AppUpdateState.ValidateUpdate,
                AppUpdateState.ValidateUpdate => AppUpdateState.ValidationSucceeded,
                AppUpdateState.ValidationSucceeded => AppUpdateState.ReadyToInstall,
                _ => null
            };
            if (next is { } to)
            {
                return Task.FromResult(new StateActionResult(true, to, args));
            }

            if (state is AppUpdateState.NoUpdateAvailable or AppUpdateState.ValidationFailed or AppUpdateState.DownloadInitiated or AppUpdateState.ReadyToInstall)
            {
                end.TrySetResult((state, args));
            }

            return Task.FromResult(new StateActionResult());
        }, HandlerPriority.VeryLow);

        service.StartPeriodicUpdateChecks(TimeSpan.FromHours(1));
        service.CheckUpdates(true);
        var (endState, endArgs) = await end.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await service.StopPeriodicUpdateChecksAsync();
        return new Run(endState, endArgs, states.ToArray(), outcomes.ToArray(), vpnHandler);
    }

    /// <summary>
    /// Splits a command line the way Windows hands it to a program (CommandLineToArgvW): 2n backslashes before a quote
    /// give n and the quote delimits, 2n+1 give n and a literal quote; other backslashes are literal.
    /// </summary>
    private static string[] SplitWindowsArguments(string commandLine)
    {
        var args = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false, hasArgument = false;
        for (int i = 0; i < commandLine.Length; i++)
        {
            char c = commandLine[i];
            if (c == '\\')
            {
                int count = 0;
                while (i < commandLine.Length && commandLine[i] == '\\')
                {
                    count++;
                    i++;
                }

                if (i < commandLine.Length && commandLine[i] == '"')
                {
                    current.Append('\\', count / 2);
                    if (count % 2 == 1)
                    {
                        current.Append('"');
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else
                {
                    current.Append('\\', count);
                    i--;
                }

                hasArgument = true;
            }
            else if (c == '"')
            {
                inQuotes = !inQuotes;
                hasArgument = true;
            }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (hasArgument)
                {
                    args.Add(current.ToString());
                    current.Clear();
                    hasArgument = false;
                }
            }
            else
            {
                current.Append(c);
                hasArgument = true;
            }
        }

        if (hasArgument)
        {
            args.Add(current.ToString());
        }

        return args.ToArray();
    }

    /// <summary>Serves an appcast with one release of the app (and the agent in its product suite) at /appcast.xml.</summary>
    private sealed class FeedServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _feed;
        private int _hits;

        public FeedServer(Version version, bool supportedOs)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            Url = baseUrl + "appcast.xml";
            var os = supportedOs ? "Min=\"0.0\" Max=\"1000.0\"" : "Min=\"1000.0\" Max=\"1001.0\"";
            _feed = $"""
                <rss><channel><title>{Strings.ApplicationName}</title>
                <item><title>{version}</title><description>&lt;h2&gt;{version}&lt;/h2&gt;</description><pubDate>Mon, 01 Jan 2024 00:00:00 GMT</pubDate>
                <SupportedOS><Version {os} /></SupportedOS>
                <DriverVersion OpenVPNTap="9.1.0" Callout="3.2.0" />
                <ProductSuit Version="{version}"><Product Name="{Strings.ApplicationName}" Version="{version}" Url="{baseUrl}files/app.exe" /><Product Name="{Strings.ThreatProtectionAppName}" Version="2.0.0" Url="{baseUrl}files/tp.exe" /></ProductSuit></item>
                </channel></rss>
                """;
            _listener.Prefixes.Add(baseUrl);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string Url { get; }

        public int Hits => _hits;

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch
                {
                    return;
                }

                Interlocked.Increment(ref _hits);
                byte[] body = Encoding.UTF8.GetBytes(_feed);
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/appcast.xml" ? 200 : 404;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    private sealed class TestApplicationInfo : IApplicationInfoProvider
    {
        public string ApplicationName => Strings.ApplicationName;
        public string AppDirectoryName => "Tests";
        public string Company => "MELVINIX";
        public string ThreatProtectionAppName => Strings.ThreatProtectionAppName;
    }

    /// <summary>The settings file needs the Windows desktop; the path under test does not read it.</summary>
    private sealed class NoSettings : IAppSettingsManager
    {
        public AppSettings Settings => throw new NotSupportedException();
        public string SettingsFilePath => null;
        public string SettingsDataString => null;
        public void Save(bool debounce = true) => throw new NotSupportedException();
    }

    /// <summary>The VPN handler shows no dialog on this path.</summary>
    private sealed class NoDialogs : IDialogService
    {
        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback) => throw new NotSupportedException();
        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback) => throw new NotSupportedException();
    }
}
