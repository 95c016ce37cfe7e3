using MELVINIX.Core;
using MELVINIX.Core.Enums;
using Xunit;

namespace MELVINIX.Tests.LinkChecker;

/// <summary>
/// 003's StateMachine&lt;T&gt;, on the link checker's feedback states.
/// </summary>
public class FeedbackStateMachineTests
{
    [Fact]
    public async Task Move_FollowsDeclaredTransitionsOnly_MoveAsyncRunsTheHandler_ResetCallsBack()
    {
        var handled = new List<(LinkCheckerFeedbackStates, object)>();
        var resets = new List<object>();
        var machine = new StateMachine<LinkCheckerFeedbackStates>(LinkCheckerFeedbackStates.Unselected, resets.Add)
            .Add(LinkCheckerFeedbackStates.Unselected, LinkCheckerFeedbackStates.Selected, args => handled.Add((LinkCheckerFeedbackStates.Selected, args)))
            .Add(LinkCheckerFeedbackStates.Selected, LinkCheckerFeedbackStates.Sending, args => handled.Add((LinkCheckerFeedbackStates.Sending, args)))
            .Add(LinkCheckerFeedbackStates.Sending, LinkCheckerFeedbackStates.Sent);

        Assert.False(machine.Move(LinkCheckerFeedbackStates.Sending));
        Assert.Equal(LinkCheckerFeedbackStates.Unselected, machine.Current);

        Assert.True(machine.Move(LinkCheckerFeedbackStates.Selected, "analysis"));
        Assert.True(await machine.MoveAsync(LinkCheckerFeedbackStates.Sending, 42));
        Assert.False(await machine.MoveAsync(LinkCheckerFeedbackStates.Expired));
        Assert.True(machine.Move(LinkCheckerFeedbackStates.Sent));
        Assert.Equal(LinkCheckerFeedbackStates.Sent, machine.Current);
        Assert.Equal(new (LinkCheckerFeedbackStates, object)[] { (LinkCheckerFeedbackStates.Selected, "analysis"), (LinkCheckerFeedbackStates.Sending, 42) }, handled);

        machine.Reset("again");
        Assert.Equal(LinkCheckerFeedbackStates.Unselected, machine.Current);
        Assert.Equal(new object[] { "again" }, resets);
    }

    [Fact]
    public void Add_KeepsTheFirstHandlerOfATransition()
    {
        var calls = new List<string>();
        var machine = new StateMachine<LinkCheckerFeedbackStates>(LinkCheckerFeedbackStates.Unselected, null)
            .Add(LinkCheckerFeedbackStates.Unselected, LinkCheckerFeedbackStates.Cancelled, _ => calls.Add("first"))
            .Add(LinkCheckerFeedbackStates.Unselected, LinkCheckerFeedbackStates.Cancelled, _ => calls.Add("second"));

        Assert.True(machine.Move(LinkCheckerFeedbackStates.Cancelled));
        Assert.Equal(new[] { "first" }, calls);
    }
}
