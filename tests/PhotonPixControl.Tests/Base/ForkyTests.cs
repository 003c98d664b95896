/*
 * Tests the bot graph: bots expose ForkyRef inputs and ForkyVar outputs, variables are linked into
 * chains, and ForkyGraph orders and runs the bots, detects loops and reports inputs left unset.
 * The private bot classes are minimal bots for these cases.
 */
using Dravario.Base.Forky;

namespace PhotonPixControl.Tests.Base;

public class ForkyTests
{
    /// <summary>
    /// Sets its output to its input plus one, so two linked in a chain turn 10 into 12.
    /// </summary>
    private class IncrementBot : ForkyBot
    {
        public ForkyRef<int> Input { get; init; } = new();
        public ForkyVar<int> Output { get; init; } = new();

        protected override Task RunIfNeeded(CancellationToken cancellationToken = default)
        {
            Output.Value = Input.Value + 1;
            return Task.CompletedTask;
        }
    }

    private class PrivateFieldsBot : ForkyBot
    {
        private readonly ForkyRef<int> _input = new();
        private readonly ForkyVar<int> _output = new();
    }

    private class DerivedBot : PrivateFieldsBot { }

    [Fact]
    public async Task ChainOfBotsRunsInOrder()
    {
        var first = new IncrementBot();
        var second = new IncrementBot();
        var source = new ForkyVar<int>();
        source.Link(first.Input);
        first.Output.Link(second.Input);
        source.Value = 10;

        // The bots are passed in reverse; the log expects first to run before second, as the link
        // from first's output to second's input requires.
        var graph = new ForkyGraph(second, first);
        await graph.Execute();

        Assert.Equal(12, second.Output.Value);
        // The log holds the bot ids in run order, followed by a 0.
        Assert.Equal(new[] { first.Id, second.Id, 0ul }, graph.ExecutionLog.ToArray());

        // the private inputs and outputs of a base bot class count too
        var derived = new DerivedBot();
        Assert.Equal((1, 1), (derived.Inputs.Count, derived.Outputs.Count));
    }

    [Fact]
    public async Task ALoneBotBetweenPlainVariablesRuns()
    {
        var bot = new IncrementBot();
        var source = new ForkyVar<int>();
        source.Link(bot.Input);
        source.Value = 41;

        await new ForkyGraph(bot).Execute();

        Assert.Equal(42, bot.Output.Value);
    }

    [Fact]
    public void LoopIsDetectedAndNothingIsScheduled()
    {
        var a = new IncrementBot();
        var b = new IncrementBot();
        a.Output.Link(b.Input);
        // Each bot's output feeds the other's input, a cycle, so HasLoops is true and Schedule
        // yields no bots.
        b.Output.Link(a.Input);

        var graph = new ForkyGraph(a, b);

        Assert.True(graph.HasLoops);
        Assert.Empty(graph.Schedule());
    }

    [Fact]
    public async Task MissingInputIsReportedByName()
    {
        var bot = new IncrementBot();
        var next = new IncrementBot();
        bot.Output.Link(next.Input);
        var graph = new ForkyGraph(bot, next);

        // Nothing is linked to bot.Input, so a single ForkyBotNullInputException is expected, with
        // a message built from the class and property names.
        var error = await Assert.ThrowsAsync<AggregateException>(() => graph.Execute());

        var missing = Assert.IsType<ForkyBotNullInputException>(Assert.Single(error.InnerExceptions));
        Assert.Equal("IncrementBot: Input", missing.Message);
    }
}
