using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Git;
using Zensavex.Tests.Automation.Runs;

namespace Zensavex.Tests.Automation;

/// <summary><c>standup.collectActivity</c> as a run's step, on the run engine the app composes.</summary>
public sealed class StandupCollectActivityTests
{
    private const string Workflow = """
        schemaVersion: 1
        name: Digest
        nodes:
          T1:
            type: trigger
            event: zensavex.manual
            next: collect
          collect:
            type: action
            uses: standup.collectActivity
            with:
              sources: [pr, jira]
            next: C1
          C1:
            type: condition
            if: nodes.collect.output.needsReview and not nodes.collect.output.hasActivity
            then: REVIEW
            else: SEND
          REVIEW:
            type: end
            status: completed
          SEND:
            type: end
            status: completed
        """;

    [Fact]
    public async Task A_source_it_cannot_read_is_reported_and_sends_the_digest_to_review()
    {
        await using var harness = new RunEngineHarness();
        harness.AddWorkflow("digest", Workflow);
        var scopes = new ServiceCollection().BuildServiceProvider().GetRequiredService<IServiceScopeFactory>();
        var action = new StandupCollectActivityAction(scopes, new CliGitEngine(), new IssueTrackerService(scopes, []));
        await harness.StartAsync(actions: [action]);

        var started = await harness.Host.StartAsync("digest", RunValue.EmptyMap, CancellationToken.None);
        Assert.Null(started.Refusal);

        var run = await harness.FinishedAsync(started.RunId!);
        Assert.Equal(RunStatus.Completed, run.Status);
        Assert.Contains(run.Executions, e => e.NodeId == "REVIEW");
        Assert.DoesNotContain(run.Executions, e => e.NodeId == "SEND");
    }
}
