using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Infrastructure;
using MELVINIX.Updates;
using MELVINIX.Updates.Enums;
using MELVINIX.Updates.Helpers;
using MELVINIX.Updates.Interfaces;
using MELVINIX.Updates.Models;
using MELVINIX.Updates.Providers;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MELVINIX.Tests.Updates;

public class AppUpdateServiceTests
{
    private const string App = "MELVINIX";
    private const string Tp = "ThreatProtection";

    /// <summary>Serves the appcast of the Beta channel at /beta.xml and the installer at /files/&lt;name&gt; on 127.0.0.1.</summary>
    private sealed class FeedServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly string BaseUrl;
        public readonly string InstallerName = $"MELVINIX-{Guid.NewGuid():N}.exe";
        public readonly byte[] Installer = Enumerable.Range(0, 600_000).Select(i => (byte)i).ToArray();
        public readonly ConcurrentDictionary<string, int> Hits = new();
        public volatile bool FailFeed;
        public string InstallerMode = "ok"; // ok | 500 | drop (the first transfer is cut off)

        public FeedServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string InstallerPath => Path.Combine(Path.GetTempPath(), InstallerName);

        public string TpUrl(string version) => version == null ? null : $"{BaseUrl}files/tp-{version}.exe";

        private string Item(string version, string tpVersion) => $"""
            <item><title>{version}</title><description>&lt;h2&gt;{version}&lt;/h2&gt;</description><pubDate>Mon, 01 Jan 2024 00:00:00 GMT</pubDate>
            <ProductSuit Version="{version}"><Product Name="{App}" Version="{version}" Url="{BaseUrl}files/{InstallerName}" /><Product Name="{Tp}" Version="{tpVersion}" Url="{TpUrl(tpVersion)}" /></ProductSuit></item>
            """;

        private string Feed() =>
            $"<rss><channel><title>{App}</title>{Item("2.0.0", "1.6.0")}{Item("1.0.0", "1.5.0")}{Item("0.9.0", "1.0.0")}<item><title>no suite</title></item></channel></rss>";

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var path = ctx.Request.Url!.AbsolutePath;
                var hit = Hits.AddOrUpdate(path, 1, (_, n) => n + 1);
                var response = ctx.Response;
                byte[] body = null;
                if (path == "/beta.xml" && !FailFeed) body = Encoding.UTF8.GetBytes(Feed());
                else if (path == "/files/" + InstallerName && InstallerMode != "500") body = Installer;
                if (body == null)
                {
                    response.StatusCode = 500;
                    response.Close();
                    continue;
                }
                response.ContentLength64 = body.Length;
                if (InstallerMode == "drop" && body == Installer && hit == 1)
                {
                    await response.OutputStream.WriteAsync(body.AsMemory(0, 1000));
                    response.Abort();
                    continue;
                }
                await response.OutputStream.WriteAsync(body);
                response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    private static AppUpdateService CreateService(FeedServer server)
    {
        var url = server.BaseUrl;
        var service = new AppUpdateService(NullLoggerProvider.Instance) { UpdateChannel = UpdateChannel.Beta };
        service.Add(new AppMonitorInfo(App, url + "alpha.xml", url + "beta.xml", url + "internal.xml", url + "stable.xml")
        {
            IsEnabled = true,
            InstalledVersion = new Version(1, 0, 0),
            Provider = new UpdateProviderFactory(NullLogger.Instance).CreateSparkleProvider(App),
        });
        return service;
    }

    [Theory]
    [InlineData("ok", AppUpdateState.DownloadFinished, 1)]
    [InlineData("500", AppUpdateState.DownloadError, 1)]    // an HTTP error is not retried
    [InlineData("drop", AppUpdateState.DownloadFinished, 2)] // a cut-off transfer is retried
    public async Task Check_FindsNewerItemOfTheChannel_AndDownloadsIt(string installerMode, AppUpdateState expected, int expectedRequests)
    {
        using var server = new FeedServer { InstallerMode = installerMode };
        var service = CreateService(server);
        AppUpdateContext[] found = null;
        var percents = new ConcurrentQueue<int>();
        var end = new TaskCompletionSource<(AppUpdateState State, object Args)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Drives the machine the way the app's UI handler does once the user confirms
        var next = new Dictionary<AppUpdateState, AppUpdateState>
        {
            [AppUpdateState.CheckFinished] = AppUpdateState.UpdateAvailable,
            [AppUpdateState.UpdateAvailable] = AppUpdateState.UpdateConfirmed,
            [AppUpdateState.UpdateConfirmed] = AppUpdateState.ValidateUpdate,
            [AppUpdateState.ValidateUpdate] = AppUpdateState.ValidationSucceeded,
            [AppUpdateState.ValidationSucceeded] = AppUpdateState.ReadyToInstall,
            [AppUpdateState.ReadyToInstall] = AppUpdateState.DownloadInitiated,
        };
        service.RegisterStateHandler(StateOrchestrator.AnyState, StateOrchestrator.AnyState, (previous, state, args) =>
        {
            if (state == AppUpdateState.CheckFinished)
            {
                found = (AppUpdateContext[])args;
                args = found.FirstOrDefault()?.LatestUpdate;
            }
            if (next.TryGetValue(state, out var to))
                return Task.FromResult(new StateActionResult(true, to, args));
            if (state == AppUpdateState.DownloadInitiated)
                _ = service.DownloadUpdateAsync((IUpdateInfo)args);
            if (state == AppUpdateState.DownloadStarted && ((object[])args)[0] is ProgressReporter<DownloadProgressEventArgs> reporter)
                reporter.ProgressChanged += (_, e) => percents.Enqueue(e.ProgressPercentage);
            if (state is AppUpdateState.DownloadFinished or AppUpdateState.DownloadError)
                end.TrySetResult((state, args));
            return Task.FromResult(new StateActionResult());
        }, HandlerPriority.Normal);

        service.StartPeriodicUpdateChecks(TimeSpan.FromHours(1));
        service.CheckUpdates(false);
        var (state, args) = await end.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await service.StopPeriodicUpdateChecksAsync();

        Assert.Equal(expected, state);
        // 1.0.0 is installed, 0.9.0 is older, the item without a product suite is skipped
        var update = Assert.Single(Assert.Single(found).AvailableUpdates);
        Assert.Equal(new Version(2, 0, 0), update.Version);
        Assert.Equal(expectedRequests, server.Hits["/files/" + server.InstallerName]);
        var result = (DownloadResult)args;
        if (expected == AppUpdateState.DownloadFinished)
        {
            Assert.Equal(server.Installer, File.ReadAllBytes(result.DownloadedPath));
            Assert.Equal(100, percents.Last());
            File.Delete(result.DownloadedPath);
        }
        else
        {
            Assert.IsType<HttpRequestException>(result.Error);
            Assert.False(File.Exists(server.InstallerPath));
        }
    }

    [Fact]
    public async Task FailedCheck_IsFollowedByAWorkingPeriodicCheck()
    {
        using var server = new FeedServer { FailFeed = true };
        var service = CreateService(server);
        var finished = new TaskCompletionSource<AppUpdateContext[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.StateChanged += (_, state) => { if (state == AppUpdateState.CheckError) server.FailFeed = false; };
        service.RegisterStateHandler(StateOrchestrator.AnyState, StateOrchestrator.AnyState, (_, state, args) =>
        {
            if (state == AppUpdateState.CheckFinished)
                finished.TrySetResult((AppUpdateContext[])args);
            return Task.FromResult(new StateActionResult());
        }, HandlerPriority.Normal);

        service.StartPeriodicUpdateChecks(TimeSpan.FromMilliseconds(200));
        var contexts = await finished.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await service.StopPeriodicUpdateChecksAsync();

        Assert.True(server.Hits["/beta.xml"] >= 3); // two tries of the failed check, then the working one
        Assert.Equal(new Version(2, 0, 0), Assert.Single(contexts).LatestUpdate.Version);
    }

    [Fact]
    public async Task Orchestrator_RunsMatchingHandlersByPriority_UntilOneHandles()
    {
        var orchestrator = new StateOrchestrator();
        var ran = new List<string>();
        Func<AppUpdateState, AppUpdateState, object, Task<StateActionResult>> Handler(string name, bool handles) =>
            (_, _, _) => { ran.Add(name); return Task.FromResult(new StateActionResult(handles, AppUpdateState.UpdateAvailable, name)); };
        orchestrator.RegisterStateHandler(AppUpdateState.CheckStarted, AppUpdateState.CheckFinished, Handler("low", true), HandlerPriority.Low);
        orchestrator.RegisterStateHandler(AppUpdateState.CheckStarted, AppUpdateState.CheckFinished, Handler("normal", true), HandlerPriority.Normal);
        orchestrator.RegisterStateHandler(AppUpdateState.CheckStarted, AppUpdateState.CheckFinished, Handler("veryHigh", false), HandlerPriority.VeryHigh);
        orchestrator.RegisterStateHandler(AppUpdateState.CheckStarted, AppUpdateState.CheckError, Handler("otherTransition", true), HandlerPriority.VeryHigh);

        var result = await orchestrator.ExecuteTransitionAsync(AppUpdateState.CheckStarted, AppUpdateState.CheckFinished, null);

        Assert.Equal(new[] { "veryHigh", "normal" }, ran);
        Assert.Equal("normal", result.Result);
    }

    [Theory]
    [InlineData("2.0.0", "1.5.0", "1.6.0", true)]  // the running release ships a newer agent
    [InlineData("2.0.0", "1.6.0", "1.6.0", false)] // the agent is already at the release's version
    [InlineData("3.0.0", "1.0.0", null, false)]    // the running release is not in the feed
    public async Task ThreatProtectionUpdate_FollowsTheRunningRelease(string appVersion, string installedTp, string releaseTp, bool needed)
    {
        using var server = new FeedServer();
        var items = await new UpdateProviderFactory(NullLogger.Instance).CreateSparkleProvider(App)
            .GetAllUpdateItemsAsync(server.BaseUrl + "beta.xml", new Version(1, 0, 0), CancellationToken.None);

        Assert.Equal(server.TpUrl(releaseTp), AppUpdateHelper.GetMatchingInstallerUrl(items, Version.Parse(appVersion), Tp));
        Assert.Equal((needed, needed ? server.TpUrl(releaseTp) : null),
            AppUpdateHelper.CheckThreatProtectionUpdate(items, Version.Parse(appVersion), Version.Parse(installedTp), Tp));
    }

    [Theory]
    [InlineData("<h2>What's new</h2><ul><li>Faster &amp; safer</li></ul>",
        "<Paragraph FontSize=\"20\" FontWeight=\"Bold\" Margin=\"0,10,0,5\">What&#39;s new</Paragraph><List MarkerStyle=\"Disc\" Margin=\"0,0,0,10\"><ListItem><Paragraph>Faster &amp; safer</Paragraph></ListItem></List>")]
    [InlineData("a < b<br/>", "a &lt; b<LineBreak/>")]
    public void ReleaseNotes_HtmlBecomesFlowDocumentXaml(string html, string xaml)
    {
        Assert.Equal(xaml, FlowDocumentReleaseNotes.ConvertHtmlToFlowDocumentXaml(html));
    }
}
