/*
 * RunsListOfCloseOut writes a workflow with a manual trigger that goes straight to a completed
 * end, then builds the runs list over the program's run ports with that workflow as its only start
 * choice. The first test starts the workflow, takes the run id from OpenRequested, polls a run
 * page until Completed and finds the run's row in the list. The second starts with
 * experimental.automation off and expects the engine's refusal text, no opened run and an empty
 * list.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation;

namespace Zensavex.Tests.App.Automation;

/// <summary>The run history and a run's page, over the run engine the program composes.</summary>
public sealed class WorkflowRunsTests
{
    [Fact]
    public async Task A_workflow_started_by_hand_from_the_runs_list_runs_to_its_end_and_its_page_and_row_show_it()
    {
        await using var host = await AutomationHost.StartAsync();
        var runs = RunsListOfCloseOut(host, out var ports);
        Assert.True(runs.CanStart);
        string? opened = null;
        runs.OpenRequested += (_, id) => opened = id;

        await runs.StartCommand.ExecuteAsync(null);
        Assert.Null(runs.StartError);
        var runId = await AutomationHost.UntilAsync(() => opened, "the started run to open");

        var page = new WorkflowRunViewModel(runId, ports);
        // Up to 100 refreshes, with a 50 ms pause only while the run is not yet complete.
        for (var i = 0; i < 100 && page.Phase != WorkflowRunPhase.Completed; i++)
        {
            await page.RefreshAsync();
            if (page.Phase != WorkflowRunPhase.Completed) await Task.Delay(50);
        }
        Assert.Equal(WorkflowRunPhase.Completed, page.Phase);
        Assert.Equal("Close out", page.WorkflowName);

        await runs.RefreshAsync();
        // The finished run may be listed under Active or Recent, so both are searched, and exactly
        // one row must carry the id.
        var row = Assert.Single(runs.Active.Concat(runs.Recent), r => r.RunId == runId);
        Assert.Equal(WorkflowRunPhase.Completed, row.Phase);
    }

    [Fact]
    public async Task With_automation_switched_off_a_start_is_refused_on_the_runs_list_and_no_run_opens()
    {
        await using var host = await AutomationHost.StartAsync(automationOn: false);
        var runs = RunsListOfCloseOut(host, out _);
        string? opened = null;
        runs.OpenRequested += (_, id) => opened = id;

        await runs.StartCommand.ExecuteAsync(null);

        // The list shows RunEngineHost.OffRefusal as its error, and no exception escapes the start
        // command.
        Assert.Equal(Zensavex.Application.Services.Automation.Runs.RunEngineHost.OffRefusal, runs.StartError);
        Assert.Null(opened);
        await runs.RefreshAsync();
        Assert.True(runs.IsEmpty);
    }

    /// <summary>The runs list over the program's run ports, with "Close out" (started by hand, straight to a
    /// completed end) in the library and chosen to start.</summary>
    private static WorkflowRunsViewModel RunsListOfCloseOut(AutomationHost host, out WorkflowRunPorts ports)
    {
        var paths = host.Services.GetRequiredService<IAutomationPaths>();
        Directory.CreateDirectory(paths.WorkflowsRoot);
        // The file name without its extension, close-out, is the id the start choice below uses.
        File.WriteAllText(Path.Combine(paths.WorkflowsRoot, "close-out" + WorkflowLibrary.Extension), """
            schemaVersion: 1
            name: Close out
            nodes:
              T1:
                type: trigger
                event: zensavex.manual
                next: DONE
              DONE:
                type: end
                status: completed
            """);

        using (var scope = host.Scopes.CreateScope())
            ports = WorkflowRunPorts.Resolve(scope.ServiceProvider);
        var runs = new WorkflowRunsViewModel(ports);
        runs.SetStartChoices([new WorkflowStartChoice("close-out", "Close out")]);
        runs.StartWorkflow = runs.StartChoices.Single();
        return runs;
    }
}
