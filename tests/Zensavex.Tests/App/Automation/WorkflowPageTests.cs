using Zensavex.App.ViewModels;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Tests.App.Automation;

/// <summary>The automation page as the main window builds it, over the program's services.</summary>
public sealed class WorkflowPageTests
{
    [Fact]
    public async Task A_workflow_is_created_edited_saved_and_run_by_hand_to_its_end_with_its_run_shown()
    {
        await using var host = await AutomationHost.StartAsync();
        var page = new AutomationViewModel(host.Scopes);
        await page.ActivateAsync();

        // Created: the library's blank workflow opens in the editor.
        await page.Library.CreateBlankCommand.ExecuteAsync(null);
        var editor = await AutomationHost.UntilAsync(() => page.Editor, "the new workflow's editor");
        var id = editor.Id;

        // Edited in its YAML: a trigger the user starts by hand, straight to a completed end.
        editor.ShowYamlCommand.Execute(null);
        editor.Yaml.OnUserEdited($"""
            schemaVersion: 1
            name: {editor.Name}
            nodes:
              T1:
                type: trigger
                event: zensavex.manual
                next: DONE
              DONE:
                type: end
                status: completed
            """);
        Assert.True(editor.NeedsSaving);

        // Saved: nothing left to save, and the library lists it as runnable.
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.False(editor.NeedsSaving);
        Assert.Contains("zensavex.manual", File.ReadAllText(Directory.GetFiles(host.Root, id + ".*", SearchOption.AllDirectories).Single()));
        editor.BackCommand.Execute(null);
        Assert.True(page.HasLibrary);
        await page.ActivateAsync();
        var row = Assert.Single(page.Library.Rows, r => r.Id == id);

        // Run by hand: the run page opens over the library and follows the run to its end.
        Assert.True(page.Library.RunNowCommand.CanExecute(row));
        page.Library.RunNowCommand.Execute(row);
        var run = await AutomationHost.UntilAsync(() => page.Run, "the run's page");
        Assert.True(page.HasRun);
        for (var i = 0; i < 100 && run.Phase != WorkflowRunPhase.Completed; i++)
        {
            await Task.Delay(50);
            await run.RefreshAsync();
        }
        Assert.Equal(WorkflowRunPhase.Completed, run.Phase);
        Assert.Equal("Untitled workflow", run.WorkflowName);
    }
}
