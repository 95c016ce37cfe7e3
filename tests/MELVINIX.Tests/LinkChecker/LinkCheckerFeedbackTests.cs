using CyviNor.Modules.SecurityTools.ViewModels;
using MELVINIX.Assets;
using MELVINIX.Core.Enums;
using VpnSDK;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using Xunit;
using static MELVINIX.Tests.LinkChecker.LinkCheckerTestKit;
using static MELVINIX.Tests.Waiting;

namespace MELVINIX.Tests.LinkChecker;

/// <summary>
/// The link checker's feedback: LinkCheckerFeedbackViewModel drives its StateMachine through the states and submits
/// the feedback through the SDK (the stand-in records it).
/// </summary>
public class LinkCheckerFeedbackTests
{
    /// <summary>
    /// Runs what async void handlers post here in place and keeps what they throw. Once sent, the view model closes its
    /// dialog on the UI thread, which a test process without WPF cannot reach; nothing else may throw.
    /// </summary>
    private sealed class InlineContext : SynchronizationContext
    {
        public List<Exception> Errors { get; } = new();

        public override void Post(SendOrPostCallback d, object state)
        {
            try
            {
                d(state);
            }
            catch (Exception exception)
            {
                Errors.Add(exception);
            }
        }
    }

    private static async Task<string> AnalyseAsync(ISDKInternal sdk) =>
        (await sdk.AnalyseLink("http://example.test/", "en", Settings().Settings.Urls.LinkCheckerApiUrl)).AnalysisId;

    [WindowsDesktopFact]
    public async Task NegativeFeedback_SelectedWithMessage_IsSubmittedAndSent()
    {
        var sdk = await SignedInSdkAsync();
        var analysisId = await AnalyseAsync(sdk);
        var dialogs = new RecordingDialogs();
        var viewModel = new LinkCheckerFeedbackViewModel(sdk, Logs, dialogs, Settings());
        Assert.Equal(LinkCheckerFeedbackStates.Unselected, viewModel.StateMachine.Current);

        viewModel.SelectFeedbackTypeCommand.Execute(new object[] { LinkAnalysisFeedbackType.Negative, analysisId });
        Assert.Equal(LinkCheckerFeedbackStates.Selected, viewModel.StateMachine.Current);
        Assert.Equal(new[] { "LinkCheckerNegativeFeedbackView" }, dialogs.Shown.Select(shown => shown.Name));
        Assert.Equal(analysisId, viewModel.AnalysisId);
        Assert.False(viewModel.SendCommand.CanExecute(null));

        viewModel.InputMessage = "The site is my bank's";
        Assert.True(viewModel.SendCommand.CanExecute(null));

        var context = new InlineContext();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            Assert.True(viewModel.StateMachine.Move(LinkCheckerFeedbackStates.Sending));
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        var feedback = Assert.Single(((StandInSdk)sdk).SubmittedLinkCheckerFeedback);
        Assert.Equal(analysisId, feedback.AnalysisId);
        Assert.Equal(LinkAnalysisFeedbackType.Negative, feedback.FeedbackType);
        Assert.Equal("The site is my bank's", feedback.Message);
        Assert.False(feedback.IsAutomatic);
        Assert.Equal(LinkCheckerFeedbackStates.Sent, viewModel.StateMachine.Current);
        Assert.All(context.Errors, error => Assert.Matches("WindowsBase|PresentationFramework|PresentationCore|System.Windows", error.ToString()));
    }

    [WindowsDesktopFact]
    public async Task Feedback_OnAnAnalysisTheApiNoLongerHolds_Expires()
    {
        var sdk = await SignedInSdkAsync();
        var viewModel = new LinkCheckerFeedbackViewModel(sdk, Logs, new RecordingDialogs(), Settings());
        viewModel.SelectFeedbackTypeCommand.Execute(new object[] { LinkAnalysisFeedbackType.Positive, "no-such-analysis" });
        Assert.True(viewModel.SendCommand.CanExecute(null));

        viewModel.SendCommand.Execute(null);
        await WaitUntilAsync(() => viewModel.StateMachine.Current == LinkCheckerFeedbackStates.Expired);

        Assert.Equal(Strings.ErrorExpiredAnalysis, viewModel.ErrorMessage);
        Assert.False(viewModel.CanModify);
        Assert.False(viewModel.SendCommand.CanExecute(null));
        Assert.Empty(((StandInSdk)sdk).SubmittedLinkCheckerFeedback);
    }

    [WindowsDesktopFact]
    public async Task Feedback_WhenTheRequestFails_CanBeSentAgain()
    {
        var sdk = await SignedInSdkAsync();
        var analysisId = await AnalyseAsync(sdk);
        var viewModel = new LinkCheckerFeedbackViewModel(sdk, Logs, new RecordingDialogs(), Settings());
        viewModel.SelectFeedbackTypeCommand.Execute(new object[] { LinkAnalysisFeedbackType.Positive, analysisId });
        await sdk.Logout();

        viewModel.SendCommand.Execute(null);
        await WaitUntilAsync(() => viewModel.StateMachine.Current == LinkCheckerFeedbackStates.Failed);

        Assert.Equal(Strings.FeedbackSendFailed, viewModel.ErrorMessage);
        Assert.True(viewModel.CanModify);
        Assert.True(viewModel.SendCommand.CanExecute(null));
        Assert.Empty(((StandInSdk)sdk).SubmittedLinkCheckerFeedback);
    }

    [WindowsDesktopFact]
    public async Task SelectFeedbackType_WithoutTheAnalysisId_OpensNoDialogAndCannotSend()
    {
        var dialogs = new RecordingDialogs();
        var viewModel = new LinkCheckerFeedbackViewModel(await SignedInSdkAsync(), Logs, dialogs, Settings());

        viewModel.SelectFeedbackTypeCommand.Execute(LinkAnalysisFeedbackType.Positive);

        Assert.Empty(dialogs.Shown);
        Assert.False(viewModel.SendCommand.CanExecute(null));
    }
}
