using Microsoft.Extensions.Logging.Abstractions;

using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Git.FileSystem;

namespace Zensavex.Tests.Automation.Runs;

/// <summary>
/// A RunEngineHost over a temp data folder, built the way the app's composition builds it (store, index, rules,
/// cursors and the trigger catalog over the workflow folder), with automation switched on.
/// </summary>
internal sealed class RunEngineHarness : IAsyncDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("zensavex-runs-").FullName;

    public AutomationPaths Paths { get; }

    public RunStore Store { get; }

    public CursorStore Cursors { get; }

    public RunEngineHost Host { get; private set; } = null!;

    public RunEngineHarness()
    {
        Paths = new AutomationPaths(Path.Combine(Root, "data"), Path.Combine(Root, "repos"));
        var files = new FolderFileSystem();
        Store = new RunStore(Paths, files, TimeProvider.System, NullLogger<RunStore>.Instance);
        Cursors = new CursorStore(Paths, files, TimeProvider.System);
    }

    /// <summary>Writes a workflow file into the library folder.</summary>
    public void AddWorkflow(string id, string yaml)
    {
        Directory.CreateDirectory(Paths.WorkflowsRoot);
        File.WriteAllText(Path.Combine(Paths.WorkflowsRoot, id + WorkflowLibrary.Extension), yaml);
    }

    public async Task StartAsync(TimeProvider? time = null, IReadOnlyList<IRunAction>? actions = null,
        IRunConversation? conversation = null, IExternalRunLedger? externalRuns = null,
        IExternalEffectGate? externalEffects = null)
    {
        var files = new FolderFileSystem();
        var rules = new ProjectRulesStore(Paths, files, TimeProvider.System, NullLogger<ProjectRulesStore>.Instance);
        Host = new RunEngineHost(new RunEngineHostServices
        {
            Store = Store,
            Index = new RunIndex(),
            Rules = new RulesGate(rules),
            Cursors = Cursors,
            Triggers = new AutomationTriggerCatalog(new WorkflowLibrary(Paths)),
            Settings = new OnSettings(),
            Time = time ?? TimeProvider.System,
            Actions = actions ?? [],
            Conversation = conversation,
            ExternalRuns = externalRuns,
            ExternalEffects = externalEffects,
            Language = _ => Task.FromResult("en"),
            RunsInBackground = false,
        });
        await Host.StartAsync(CancellationToken.None);
        // The engine comes up in the background; the tests drive it once it is there.
        await Host.WhenStartedAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>The run as stored, once it has finished (active or archived), within a few seconds.</summary>
    public async Task<AutomationRun> FinishedAsync(string runId) => await UntilAsync(runId, r => r.IsFinished);

    public async Task<AutomationRun> UntilAsync(string runId, Func<AutomationRun, bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        AutomationRun? run = null;
        while (DateTime.UtcNow < until)
        {
            run = await Store.ReadAsync(runId, CancellationToken.None);
            if (run is not null && done(run))
                return run;
            await Task.Delay(25);
        }

        throw new TimeoutException($"Run {runId} did not get there; last status {run?.Status}.");
    }

    public async ValueTask DisposeAsync()
    {
        if (Host is not null)
        {
            await Host.StopAsync(CancellationToken.None);
            Host.Dispose();
        }

        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }

    /// <summary>Automation on, runs start without asking (the settings store the tests stand in for).</summary>
    private sealed class OnSettings : IAutomationSettings
    {
        public Task<WorkflowStartPolicy> StartPolicyAsync(string workflowId, CancellationToken ct) =>
            Task.FromResult(WorkflowStartPolicy.Auto);

        public Task<bool> IsEnabledAsync(CancellationToken ct) => Task.FromResult(true);
    }
}
