using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Tests.Automation.Runs;

public sealed class ManualRunTests
{
    private const string Workflow = """
        schemaVersion: 1
        name: Check and close
        nodes:
          T1:
            type: trigger
            event: zensavex.manual
            next: X1
          X1:
            type: action
            uses: test.measure
            with:
              size: "{{ trigger.size }}"
            next: C1
          C1:
            type: condition
            if: "{{ nodes.X1.output.big }}"
            then: BIG
            else: SMALL
          BIG:
            type: end
            status: completed
          SMALL:
            type: end
            status: skipped
        """;

    [Fact]
    public async Task A_manual_run_goes_through_its_action_and_takes_the_condition_branch_to_the_end()
    {
        await using var harness = new RunEngineHarness();
        harness.AddWorkflow("check", Workflow);
        var action = new MeasureAction();
        await harness.StartAsync(actions: [action]);

        var started = await harness.Host.StartAsync("check", RunValue.Map(("size", RunValue.Of(12))), CancellationToken.None);
        Assert.Null(started.Refusal);

        var run = await harness.FinishedAsync(started.RunId!);
        Assert.Equal(RunStatus.Completed, run.Status);
        Assert.Equal(12d, action.Seen);
        Assert.Contains(run.Executions, e => e.NodeId == "BIG");
        Assert.DoesNotContain(run.Executions, e => e.NodeId == "SMALL");
    }

    [Fact]
    public async Task A_run_whose_action_fails_stops_at_that_node_asks_and_fails_with_the_reason()
    {
        await using var harness = new RunEngineHarness();
        harness.AddWorkflow("check", Workflow);
        await harness.StartAsync(actions: [new MeasureAction { Failure = "The ruler broke." }]);

        var started = await harness.Host.StartAsync("check", RunValue.Map(("size", RunValue.Of(3))), CancellationToken.None);
        var asking = await harness.UntilAsync(started.RunId!, r => r.Status == RunStatus.NeedsAnswer);
        var question = Assert.Single(asking.PendingQuestions());
        Assert.Equal("failure", question.Kind);
        Assert.Contains("The ruler broke.", question.Text);

        // Stopping at the failure fails the run; the node keeps the reason and nothing after it ran.
        Assert.Null(await harness.Host.AnswerAsync(question.Id, new RunAnswer("Stop", null, "zensavex", "test"), CancellationToken.None));
        var run = await harness.FinishedAsync(started.RunId!);
        Assert.Equal(RunStatus.Failed, run.Status);
        Assert.Contains("The ruler broke.", run.Executions.Single(e => e.NodeId == "X1").Error ?? "");
        Assert.DoesNotContain(run.Executions, e => e.NodeId is "C1" or "BIG" or "SMALL");
    }

    [Fact]
    public async Task Each_crossing_of_a_bounded_loops_back_edge_opens_a_new_cycle()
    {
        await using var harness = new RunEngineHarness();
        harness.AddWorkflow("again", """
            schemaVersion: 1
            name: Measure until big
            nodes:
              T1:
                type: trigger
                event: zensavex.manual
                next: X1
              X1:
                type: action
                uses: test.grow
                next: C1
              C1:
                type: condition
                if: "{{ nodes.X1.output.big }}"
                then: DONE
                else: {to: X1, back: true}
              DONE:
                type: end
                status: completed
            loops:
              L1:
                members: [X1, C1]
                maxIterations: 3
            """);
        await harness.StartAsync(actions: [new GrowAction()]);

        var started = await harness.Host.StartAsync("again", RunValue.Map(), CancellationToken.None);
        Assert.Null(started.Refusal);

        // The action is big on its second call: the loop went back once, so the run is in its second cycle.
        var run = await harness.FinishedAsync(started.RunId!);
        Assert.Equal(RunStatus.Completed, run.Status);
        Assert.Equal(2, run.Context.Cycle);
        Assert.Equal([1, 2], run.Executions.Where(e => e.NodeId == "X1").Select(e => e.Cycle));
    }

    [Fact]
    public async Task A_wait_expects_its_event_until_its_after_limit_and_reminds_every_remind_interval()
    {
        await using var harness = new RunEngineHarness();
        harness.AddWorkflow("hold", """
            schemaVersion: 1
            name: Hold for QA
            nodes:
              T1:
                type: trigger
                event: zensavex.manual
                next: W1
              W1:
                type: wait
                event: jira.issue.updated
                ifNoEvent: {remindEvery: 1h, after: 2d, then: continue}
                next: DONE
              DONE:
                type: end
                status: completed
            """);
        await harness.StartAsync();

        var started = await harness.Host.StartAsync("hold", RunValue.Map(), CancellationToken.None);
        Assert.Null(started.Refusal);
        var run = await harness.UntilAsync(started.RunId!, r => r.Expectations.Length > 0);
        var expectation = Assert.Single(run.Expectations);
        Assert.Equal(TimeSpan.FromDays(2), expectation.Deadline - expectation.RegisteredAt);
        Assert.Equal(TimeSpan.FromHours(1), expectation.RemindAt - expectation.RegisteredAt);
    }

    /// <summary>An action that says it is big from its second call on.</summary>
    private sealed class GrowAction : IRunAction
    {
        private int _calls;

        public string Uses => "test.grow";

        public RunActionInfo Info { get; } = new("test.grow", "Grow", ImmutableArray<string>.Empty);

        public Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct) =>
            Task.FromResult<RunValue>(RunValue.Map(("big", RunValue.Of(++_calls >= 2))));

        public Task<RunValue> ProbeAsync(ActionRequest request, CancellationToken ct) => Task.FromResult<RunValue>(RunValue.Null);
    }

    /// <summary>An action the workflow names by <c>uses</c>: it reads its size and says whether it is big.</summary>
    private sealed class MeasureAction : IRunAction
    {
        public string? Failure { get; init; }

        public double? Seen { get; private set; }

        public string Uses => "test.measure";

        public RunActionInfo Info { get; } = new("test.measure", "Measure", ImmutableArray.Create("size"));

        public Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
        {
            if (Failure is not null)
                throw new InvalidOperationException(Failure);
            Seen = request.With["size"] is RunNumber n ? n.Value : null;
            return Task.FromResult<RunValue>(RunValue.Map(("big", RunValue.Of(Seen > 10))));
        }

        public Task<RunValue> ProbeAsync(ActionRequest request, CancellationToken ct) => Task.FromResult<RunValue>(RunValue.Null);
    }
}
