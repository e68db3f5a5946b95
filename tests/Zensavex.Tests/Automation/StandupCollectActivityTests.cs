/*
 * Runs the standup.collectActivity action as a step of a workflow run in two ways. The first test
 * uses RunEngineHarness with the action built over an empty service container, asks it for pr and
 * jira sources it has nothing behind, and checks that a condition on its output sends the run to
 * REVIEW. The second starts a full AutomationHost, creates a git repository with two commits,
 * registers it, writes the workflow file where the library reads it, starts the run and polls the
 * run store until the run ends. The collect step's output entries must then name both commits.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Git;
using Zensavex.Tests.App.Automation;
using Zensavex.Tests.Automation.Runs;

namespace Zensavex.Tests.Automation;

/// <summary><c>standup.collectActivity</c> as a run's step, on the run engine the app composes.</summary>
public sealed class StandupCollectActivityTests
{
    /// <summary>
    /// REVIEW is taken only when the output says needsReview and hasActivity is false; any other
    /// combination goes to SEND, so the REVIEW assertion pins both flags.
    /// </summary>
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
        // A container with no registrations: the action and the issue tracker service (given an
        // empty list) get scopes that resolve nothing.
        var scopes = new ServiceCollection().BuildServiceProvider().GetRequiredService<IServiceScopeFactory>();
        var action = new StandupCollectActivityAction(scopes, new CliGitEngine(), new IssueTrackerService(scopes, []));
        // The action is passed in so the engine can resolve the step's uses name to it.
        await harness.StartAsync(actions: [action]);

        // RunValue.EmptyMap is the trigger input; a null Refusal means the run was accepted.
        var started = await harness.Host.StartAsync("digest", RunValue.EmptyMap, CancellationToken.None);
        Assert.Null(started.Refusal);

        var run = await harness.FinishedAsync(started.RunId!);
        Assert.Equal(RunStatus.Completed, run.Status);
        // REVIEW ran and SEND did not, so the condition saw needsReview true and hasActivity
        // false.
        Assert.Contains(run.Executions, e => e.NodeId == "REVIEW");
        Assert.DoesNotContain(run.Executions, e => e.NodeId == "SEND");
    }

    [Fact]
    public async Task A_run_on_a_repository_with_commits_lists_them_in_the_steps_output()
    {
        await using var host = await AutomationHost.StartAsync();
        var repo = Path.Combine(host.Root, "repo");
        Directory.CreateDirectory(repo);
        // Identity is given inline with -c so the commits need no git config; each process is
        // waited on, so the commits exist in order before the repository is added.
        foreach (var args in new[] { "init -q -b main", "-c user.name=t -c user.email=t@t commit -q --allow-empty -m first",
                     "-c user.name=t -c user.email=t@t commit -q --allow-empty -m second" })
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git", args) { WorkingDirectory = repo })!.WaitForExit();
        // Registered through IRepoService in its own scope, the way the app adds a local
        // repository.
        using (var scope = host.Scopes.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IRepoService>().AddLocalRepositoryAsync(repo);
        var paths = host.Services.GetRequiredService<IAutomationPaths>();
        Directory.CreateDirectory(paths.WorkflowsRoot);
        // The file name is the id "digest" plus the library's extension, the id StartAsync uses;
        // repository: repo names the folder just created.
        File.WriteAllText(Path.Combine(paths.WorkflowsRoot, "digest" + WorkflowLibrary.Extension), """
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
                  sources: [git]
                  repository: repo
                next: DONE
              DONE:
                type: end
                status: completed
            """);

        var started = await host.Services.GetRequiredService<RunEngineHost>().StartAsync("digest", RunValue.EmptyMap, CancellationToken.None);
        Assert.Null(started.Refusal);
        var store = host.Services.GetRequiredService<IRunStore>();
        AutomationRun? run = null;
        // Polls up to 200 times at 50 ms, about ten seconds, stopping as soon as the stored run is
        // finished.
        for (var i = 0; i < 200 && run is not { IsFinished: true }; i++)
        {
            await Task.Delay(50);
            run = await store.ReadAsync(started.RunId!, CancellationToken.None);
        }

        Assert.Equal(RunStatus.Completed, run!.Status);
        var entries = run.Executions.Single(e => e.NodeId == "collect").Output["entries"].AsList();
        // Order() sorts the texts, so the step may list the commits in any order.
        Assert.Equal(["first", "second"], entries.Select(e => e["text"].AsText()).Order());
    }
}
