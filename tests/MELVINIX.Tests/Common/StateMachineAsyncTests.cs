using MELVINIX.Common.Infrastructure;
using Xunit;

namespace MELVINIX.Tests.Common;

public class StateMachineAsyncTests
{
    private enum Phase { Idle, Checking, Downloading }

    [Fact]
    public async Task Moves_RefusesUnknownTransition_AndResetsToInitial()
    {
        var handled = new List<object>();
        var changes = new List<(Phase, Phase)>();
        var machine = new StateMachineAsync<Phase>(Phase.Idle, _ => Task.CompletedTask)
            .Add(Phase.Idle, Phase.Checking, args => { handled.Add(args); return Task.CompletedTask; })
            .Add(Phase.Checking, Phase.Downloading);
        machine.StateChanged += (from, to) => changes.Add((from, to));

        await machine.MoveAsync(Phase.Downloading);
        Assert.Equal(Phase.Idle, machine.Current);

        await machine.MoveAsync(Phase.Checking, "args");
        await machine.MoveAsync(Phase.Downloading);
        Assert.Equal(Phase.Downloading, machine.Current);
        Assert.Equal(Phase.Checking, machine.Previous);
        Assert.Equal(new object[] { "args" }, handled);

        await machine.ResetAsync();
        Assert.Equal(Phase.Idle, machine.Current);
        Assert.Equal((Phase.Downloading, Phase.Idle), changes[^1]);
    }
}
