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
    private static string StandIn()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var claude = Path.Combine(dir.FullName, "stubs", "agent-cli", "claude");
            if (File.Exists(claude)) return claude;
        }
        throw new FileNotFoundException("stubs/agent-cli/claude");
    }

    [Fact]
    public async Task A_run_started_by_hand_runs_its_agent_step_in_the_repository_to_the_end()
    {
        var claude = StandIn();
        await using var host = await AutomationHost.StartAsync(services =>
            services.AddSingleton(sp => new HeadlessAgentStepRunner(
                sp.GetRequiredService<IRunStore>(), sp.GetRequiredService<IAgentFeedStore>(),
                sp.GetRequiredService<TimeProvider>(), () => sp.GetService<IRunAgentGateway>()!,
                new AgentRunnerHost(AgentProcesses.System, name => name == "claude" ? claude : null,
                    (_, _) => Task.FromResult(""), CliInstaller.BuildAugmentedPath,
                    CliInstaller.BundledCliPath(), CliInstaller.BundledCliDirectory(), TimeSpan.FromSeconds(5)),
                sp.GetService<ILogger<HeadlessAgentStepRunner>>())));

        var repo = Path.Combine(host.Root, "repo");
        Directory.CreateDirectory(repo);
        File.WriteAllText(Path.Combine(repo, "README.md"), "hi\n");
        foreach (var args in new[] { "init -q -b main", "add .", "-c user.name=t -c user.email=t@t commit -qm init" })
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git", args) { WorkingDirectory = repo })!.WaitForExit();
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

        WorkflowRunPorts ports;
        using (var scope = host.Scopes.CreateScope())
            ports = WorkflowRunPorts.Resolve(scope.ServiceProvider);
        var runs = new WorkflowRunsViewModel(ports);
        string? opened = null;
        runs.OpenRequested += (_, id) => opened = id;
        runs.SetStartChoices([new WorkflowStartChoice("hello", "Hello")]);
        runs.StartWorkflow = runs.StartChoices.Single();
        await runs.StartCommand.ExecuteAsync(null);
        var runId = await AutomationHost.UntilAsync(() => opened, "the started run to open");

        var page = new WorkflowRunViewModel(runId, ports);
        for (var i = 0; i < 300 && page.Phase is not (WorkflowRunPhase.Completed or WorkflowRunPhase.Failed); i++)
        {
            await page.RefreshAsync();
            await Task.Delay(50);
        }
        var journal = File.ReadAllText(Directory.GetFiles(host.Root, "journal.jsonl", SearchOption.AllDirectories).Single());
        Assert.True(page.Phase == WorkflowRunPhase.Completed, journal);
    }
}
