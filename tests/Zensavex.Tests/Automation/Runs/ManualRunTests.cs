/*
 * Runs YAML workflows through RunEngineHarness with a manual trigger and in-test IRunAction
 * implementations. The tests cover a condition branch, a failing action that raises a failure
 * question, a bounded loop's cycle count, a wait's deadline and reminder times, and pr.merge over
 * two pull requests, only one with a repository id. Each test adds a workflow, starts the harness
 * with its actions and starts a run with a RunValue payload. It then reads the run through
 * FinishedAsync or UntilAsync, answering pending questions through the host in between. The
 * actions keep their own state (call count, seen size, merged ids) for the asserts.
 */
using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Tests.Automation.Runs;

public sealed class ManualRunTests
{
    /// <summary>
    /// The trigger's size flows into X1's with block. C1 branches on X1's output.big, to BIG
    /// (completed) or to SMALL (skipped).
    /// </summary>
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

        // With size 12, MeasureAction returns big as 12 > 10, which is true, so C1 takes its then
        // branch to BIG and the run completes.
        var started = await harness.Host.StartAsync("check", RunValue.Map(("size", RunValue.Of(12))), CancellationToken.None);
        Assert.Null(started.Refusal);

        // FinishedAsync waits for the run to end and returns the final run with its executions.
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
        // This action throws on every call with the given message, before it reads any input.
        await harness.StartAsync(actions: [new MeasureAction { Failure = "The ruler broke." }]);

        var started = await harness.Host.StartAsync("check", RunValue.Map(("size", RunValue.Of(3))), CancellationToken.None);
        // The run does not fail at once. It waits in NeedsAnswer with one question of kind failure
        // whose text carries the exception message.
        var asking = await harness.UntilAsync(started.RunId!, r => r.Status == RunStatus.NeedsAnswer);
        var question = Assert.Single(asking.PendingQuestions());
        Assert.Equal("failure", question.Kind);
        Assert.Contains("The ruler broke.", question.Text);

        // Stopping at the failure fails the run; the node keeps the reason and nothing after it ran.
        Assert.Null(await harness.Host.AnswerAsync(question.Id, new RunAnswer("Stop", null, "zensavex", "test"), CancellationToken.None));
        // After the Stop answer the run ends Failed. X1's execution keeps the thrown message as
        // its Error, and no later node has an execution.
        var run = await harness.FinishedAsync(started.RunId!);
        Assert.Equal(RunStatus.Failed, run.Status);
        Assert.Contains("The ruler broke.", run.Executions.Single(e => e.NodeId == "X1").Error ?? "");
        Assert.DoesNotContain(run.Executions, e => e.NodeId is "C1" or "BIG" or "SMALL");
    }

    [Fact]
    public async Task Each_crossing_of_a_bounded_loops_back_edge_opens_a_new_cycle()
    {
        await using var harness = new RunEngineHarness();
        // C1's else edge returns to X1 and is marked back. Loop L1 over X1 and C1 allows at most 3
        // iterations.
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
        // GrowAction reports big as false on its first call and true from its second on.
        await harness.StartAsync(actions: [new GrowAction()]);

        var started = await harness.Host.StartAsync("again", RunValue.Map(), CancellationToken.None);
        Assert.Null(started.Refusal);

        // The action is big on its second call: the loop went back once, so the run is in its second cycle.
        var run = await harness.FinishedAsync(started.RunId!);
        Assert.Equal(RunStatus.Completed, run.Status);
        // Trace: cycle 1 runs X1 with big false, and C1 takes the back edge. Cycle 2 runs X1 with
        // big true, and C1 reaches DONE. Context.Cycle is therefore 2 and X1's executions carry
        // cycles 1 and 2, within the limit of 3.
        Assert.Equal(2, run.Context.Cycle);
        Assert.Equal([1, 2], run.Executions.Where(e => e.NodeId == "X1").Select(e => e.Cycle));
    }

    [Fact]
    public async Task A_wait_expects_its_event_until_its_after_limit_and_reminds_every_remind_interval()
    {
        await using var harness = new RunEngineHarness();
        // The wait expects an issue-updated event. If none comes, it reminds every hour and
        // continues to DONE after two days.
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
        // No actions are passed, since this workflow has no action nodes.
        await harness.StartAsync();

        var started = await harness.Host.StartAsync("hold", RunValue.Map(), CancellationToken.None);
        Assert.Null(started.Refusal);
        // Polls until the wait has registered its expectation on the run.
        var run = await harness.UntilAsync(started.RunId!, r => r.Expectations.Length > 0);
        var expectation = Assert.Single(run.Expectations);
        // Both times are measured from RegisteredAt: after 2d gives a deadline 48 hours later, and
        // remindEvery 1h puts the first reminder one hour in.
        Assert.Equal(TimeSpan.FromDays(2), expectation.Deadline - expectation.RegisteredAt);
        Assert.Equal(TimeSpan.FromHours(1), expectation.RemindAt - expectation.RegisteredAt);
    }

    [Fact]
    public async Task Pr_merge_merges_the_pull_requests_of_a_known_repository_and_passes_over_one_named_only_by_url()
    {
        await using var harness = new RunEngineHarness();
        harness.AddWorkflow("ship", """
            schemaVersion: 1
            name: Ship
            nodes:
              T1:
                type: trigger
                event: zensavex.manual
                next: X1
              X1:
                type: action
                uses: test.find
                next: X2
              X2:
                type: action
                uses: pr.merge
                next: E
              E:
                type: end
                status: completed
            """);
        var pullRequests = new MergingPullRequests();
        // PrMergeAction receives the test's pull-request service, and null! for its second
        // constructor argument.
        await harness.StartAsync(actions: [new FindAction(), new PrMergeAction(pullRequests, null!)]);

        var started = await harness.Host.StartAsync("ship", RunValue.Map(), CancellationToken.None);
        // The merge is a write, so the project's rules are confirmed first.
        var asking = await harness.UntilAsync(started.RunId!, r => r.Status == RunStatus.NeedsAnswer);
        // Before X2 merges, the run stops with a single question of kind rule, which is answered
        // Confirm.
        var rule = Assert.Single(asking.PendingQuestions());
        Assert.Equal("rule", rule.Kind);
        Assert.Null(await harness.Host.AnswerAsync(rule.Id, new RunAnswer("Confirm", null, "zensavex", "test"), CancellationToken.None));
        // Waits until X2 has either succeeded or recorded an error, so a failed merge shows up in
        // the asserts below instead of as a timeout.
        var run = await harness.UntilAsync(started.RunId!, r => r.Executions.Any(e => e.NodeId == "X2" && (e.Status == ExecutionStatus.Succeeded || e.Error is not null)));

        // Last takes the most recent X2 execution, in case the node has more than one.
        var merge = run.Executions.Last(e => e.NodeId == "X2");
        Assert.Null(merge.Error);
        Assert.Equal(ExecutionStatus.Succeeded, merge.Status);
        // Only id 7 is merged. The second entry has a URL and an id but no repositoryId.
        Assert.Equal(["7"], pullRequests.Merged);
        Assert.Equal(RunStatus.Completed, (await harness.FinishedAsync(started.RunId!)).Status);
    }

    /// <summary>An action that says it is big from its second call on.</summary>
    private sealed class GrowAction : IRunAction
    {
        /// <summary>
        /// The counter lives on the instance and is never reset, so a single GrowAction counts
        /// across every call in the run.
        /// </summary>
        private int _calls;

        public string Uses => "test.grow";

        public RunActionInfo Info { get; } = new("test.grow", "Grow", ImmutableArray<string>.Empty);

        /// <summary>
        /// The prefix increment comes first: the first call sees 1, which is not big, and the
        /// second sees 2, which is big.
        /// </summary>
        public Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct) =>
            Task.FromResult<RunValue>(RunValue.Map(("big", RunValue.Of(++_calls >= 2))));

        public Task<RunValue> ProbeAsync(ActionRequest request, CancellationToken ct) => Task.FromResult<RunValue>(RunValue.Null);
    }

    /// <summary>An action the workflow names by <c>uses</c>: it reads its size and says whether it is big.</summary>
    private sealed class MeasureAction : IRunAction
    {
        /// <summary>
        /// When set, every ExecuteAsync throws with this text before reading its inputs.
        /// </summary>
        public string? Failure { get; init; }

        public double? Seen { get; private set; }

        public string Uses => "test.measure";

        /// <summary>
        /// Info declares a single input, size, which matches the workflow's with block.
        /// </summary>
        public RunActionInfo Info { get; } = new("test.measure", "Measure", ImmutableArray.Create("size"));

        public Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
        {
            if (Failure is not null)
                throw new InvalidOperationException(Failure);
            // Seen stays null when size is not a RunNumber. The lifted comparison null > 10 is
            // then false, so the output reports not big.
            Seen = request.With["size"] is RunNumber n ? n.Value : null;
            return Task.FromResult<RunValue>(RunValue.Map(("big", RunValue.Of(Seen > 10))));
        }

        public Task<RunValue> ProbeAsync(ActionRequest request, CancellationToken ct) => Task.FromResult<RunValue>(RunValue.Null);
    }

    /// <summary>An action that names two pull requests: one of a repository the run knows, one by its URL alone.</summary>
    private sealed class FindAction : IRunAction
    {
        public string Uses => "test.find";

        public RunActionInfo Info { get; } = new("test.find", "Find", ImmutableArray<string>.Empty);

        /// <summary>
        /// The first entry carries a URL, the id 7 and MergingPullRequests.Repository as its
        /// repositoryId. The second carries only a URL and the id 3.
        /// </summary>
        public Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct) =>
            Task.FromResult<RunValue>(RunValue.Map(("pullRequests", RunValue.List([
                RunValue.Map(("url", RunValue.Of("https://github.com/acme/widgets/pull/7")), ("id", RunValue.Of("7")),
                    ("repositoryId", RunValue.Of(MergingPullRequests.Repository.ToString()))),
                RunValue.Map(("url", RunValue.Of("https://github.com/acme/other/pull/3")), ("id", RunValue.Of("3"))),
            ]))));

        public Task<RunValue> ProbeAsync(ActionRequest request, CancellationToken ct) => Task.FromResult<RunValue>(RunValue.Null);
    }

    /// <summary>The pull requests of one repository, open until merged.</summary>
    private sealed class MergingPullRequests : IRunPullRequests
    {
        /// <summary>
        /// Static, so FindAction's output and the check in MergeAsync share the same Guid within a
        /// test run.
        /// </summary>
        public static readonly Guid Repository = Guid.NewGuid();

        public List<string> Merged { get; } = [];

        /// <summary>
        /// Returns a PR for any id, reported as Merged once MergeAsync has recorded that id and as
        /// Open before that.
        /// </summary>
        public Task<PrDto> GetAsync(Guid repositoryId, string externalId, CancellationToken ct) =>
            Task.FromResult(new PrDto(ProviderKind.GitHub, externalId, "https://github.com/acme/widgets/pull/" + externalId,
                "Widgets", "", "1", false, false, "feature", "main", "abc",
                Merged.Contains(externalId) ? PullRequestState.Merged : PullRequestState.Open, ""));

        public Task MergeAsync(Guid repositoryId, string externalId, PrMergeStrategy strategy, bool deleteSourceBranch, CancellationToken ct)
        {
            // A mismatched repository id makes Assert throw inside the action, which would show up
            // as an error on X2.
            Assert.Equal(Repository, repositoryId);
            Merged.Add(externalId);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The remaining members throw NotSupportedException, so any call to them during the merge
        /// would surface as an error on X2.
        /// </summary>
        public Task<IReadOnlyList<PrCheck>> ChecksAsync(Guid repositoryId, string externalId, string headSha, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<PrReviewDto>> ReviewsAsync(Guid repositoryId, string externalId, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<PrCommentDto>> CommentsAsync(Guid repositoryId, string externalId, CancellationToken ct) => throw new NotSupportedException();
        public Task<PrDto> FindForBranchAsync(Guid repositoryId, string branch, CancellationToken ct) => throw new NotSupportedException();
        public Task<PrWriteResult> OpenAsync(Guid repositoryId, CreatePrRequest request, CancellationToken ct) => throw new NotSupportedException();
        public Task PushBranchAsync(Guid repositoryId, string worktreePath, string branch) => throw new NotSupportedException();
        public Task<int?> CommitsAheadAsync(Guid repositoryId, string worktreePath, string branch, string targetBranch, CancellationToken ct) => throw new NotSupportedException();
    }
}
