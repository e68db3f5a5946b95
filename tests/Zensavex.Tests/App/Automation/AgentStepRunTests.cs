/*
 * End-to-end tests that write a workflow file into the workflows folder, start it from the runs
 * list and poll its run page until the run completes or fails. StartWithClaudeStandInAsync
 * registers a HeadlessAgentStepRunner whose harness lookup gives the file ClaudeStandIn finds for
 * "claude" and nothing for any other name, so the agent node runs that file. RunByHandAsync holds
 * the shared start-and-follow flow and returns the last phase read together with the run's journal
 * text. The first test points the agent node at a registered git repository on main, and the
 * second uses a scratch worktree with no repository.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.App.Services;
using Zensavex.App.Services.Automation;
using Zensavex.App.ViewModels;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Tests.App.Automation;

/// <summary>
/// A run started by hand whose agent step runs through the program's headless step runner, with
/// the Claude Code stand-in (stubs/agent-cli/claude) found in place of the real CLI.
/// </summary>
public sealed class AgentStepRunTests
{
    [Fact]
    public async Task A_run_started_by_hand_runs_its_agent_step_in_the_repository_to_the_end()
    {
        await using var host = await StartWithClaudeStandInAsync();

        var repo = Path.Combine(host.Root, "repo");
        Directory.CreateDirectory(repo);
        File.WriteAllText(Path.Combine(repo, "README.md"), "hi\n");
        // The README is committed so the repository has a main branch with one commit, and the -c
        // options give git an author identity for that commit. Each git process is awaited before
        // the next command runs, and exit codes are not checked.
        foreach (var args in new[] { "init -q -b main", "add .", "-c user.name=t -c user.email=t@t commit -qm init" })
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git", args) { WorkingDirectory = repo })!.WaitForExit();
        // The folder is named repo, the value the A1 node gives as its repository, and it is added
        // through IRepoService in a scope of its own.
        using (var scope = host.Scopes.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IRepoService>().AddLocalRepositoryAsync(repo);

        var paths = host.Services.GetRequiredService<IAutomationPaths>();
        Directory.CreateDirectory(paths.WorkflowsRoot);
        File.WriteAllText(Path.Combine(paths.WorkflowsRoot, "hello" + WorkflowLibrary.Extension), """
            schemaVersion: 1
            name: Hello
            nodes:
              T1:
                type: trigger
                event: zensavex.manual
                next: A1
              A1:
                type: agent
                harness: claude
                repository: repo
                worktree: main
                instructions: Say hello and summarize the README.
                next: DONE
              DONE:
                type: end
                status: completed
            """);

        var (phase, journal) = await RunByHandAsync(host, "hello", "Hello");
        // The journal text is the failure message, so a run that fails or stalls shows what the
        // engine recorded.
        Assert.True(phase == WorkflowRunPhase.Completed, journal);
    }

    [Fact]
    public async Task A_run_started_by_hand_runs_its_scratch_agent_step_without_a_repository_to_the_end()
    {
        await using var host = await StartWithClaudeStandInAsync();
        var paths = host.Services.GetRequiredService<IAutomationPaths>();
        Directory.CreateDirectory(paths.WorkflowsRoot);
        // A1 has no repository key, only the scratch worktree.
        File.WriteAllText(Path.Combine(paths.WorkflowsRoot, "jot" + WorkflowLibrary.Extension), """
            schemaVersion: 1
            name: Jot
            nodes:
              T1:
                type: trigger
                event: zensavex.manual
                next: A1
              A1:
                type: agent
                harness: claude
                worktree: scratch
                instructions: Write a haiku about scratch paper.
                next: DONE
              DONE:
                type: end
                status: completed
            """);

        var (phase, journal) = await RunByHandAsync(host, "jot", "Jot");
        Assert.True(phase == WorkflowRunPhase.Completed, journal);
    }

    /// <summary>The program's automation services, with the step runner finding the Claude Code stand-in.</summary>
    private static Task<AutomationHost> StartWithClaudeStandInAsync()
    {
        var claude = AutomationHost.ClaudeStandIn();
        // configure is applied after the program's registrations, so this later singleton is the
        // one GetRequiredService returns for HeadlessAgentStepRunner. The gateway is passed as a
        // delegate, so it is resolved only when the runner calls it, and the async delegate
        // answers every call with an empty string.
        return AutomationHost.StartAsync(services =>
            services.AddSingleton(sp => new HeadlessAgentStepRunner(
                sp.GetRequiredService<IRunStore>(), sp.GetRequiredService<IAgentFeedStore>(),
                sp.GetRequiredService<TimeProvider>(), () => sp.GetService<IRunAgentGateway>()!,
                new AgentRunnerHost(AgentProcesses.System, name => name == "claude" ? claude : null,
                    (_, _) => Task.FromResult(""), CliInstaller.BuildAugmentedPath,
                    CliInstaller.BundledCliPath(), CliInstaller.BundledCliDirectory(), TimeSpan.FromSeconds(5)),
                sp.GetService<ILogger<HeadlessAgentStepRunner>>())));
    }

    /// <summary>Starts the workflow from the runs list and follows its page to an end: the phase, and the run's journal.</summary>
    private static async Task<(WorkflowRunPhase Phase, string Journal)> RunByHandAsync(AutomationHost host, string id, string name)
    {
        WorkflowRunPorts ports;
        using (var scope = host.Scopes.CreateScope())
            ports = WorkflowRunPorts.Resolve(scope.ServiceProvider);
        var runs = new WorkflowRunsViewModel(ports);
        string? opened = null;
        // The run id arrives only through OpenRequested, so the handler is attached before the
        // start command runs.
        runs.OpenRequested += (_, runId) => opened = runId;
        runs.SetStartChoices([new WorkflowStartChoice(id, name)]);
        runs.StartWorkflow = runs.StartChoices.Single();
        await runs.StartCommand.ExecuteAsync(null);
        var runId = await AutomationHost.UntilAsync(() => opened, "the started run to open");

        var page = new WorkflowRunViewModel(runId, ports);
        // At most 300 refreshes with a 50 ms pause each, about 15 seconds plus refresh time. The
        // loop stops early on Completed or Failed, and on timeout the last phase read is returned
        // for the assertion to reject.
        for (var i = 0; i < 300 && page.Phase is not (WorkflowRunPhase.Completed or WorkflowRunPhase.Failed); i++)
        {
            await page.RefreshAsync();
            await Task.Delay(50);
        }
        // Single() requires exactly one journal.jsonl anywhere under the temp root and throws if
        // there is none or more than one.
        return (page.Phase, File.ReadAllText(Directory.GetFiles(host.Root, "journal.jsonl", SearchOption.AllDirectories).Single()));
    }
}
