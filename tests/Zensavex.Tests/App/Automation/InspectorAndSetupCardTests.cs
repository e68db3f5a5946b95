/*
 * Two tests drive AutomationViewModel over a default AutomationHost. The first writes an agent
 * node with no repository into a blank workflow's YAML, selects it on the canvas and checks that
 * its repository field is a text field whose template key is not the pending one. The second opens
 * the setup assistant, leaves it with Back, and checks that the library reports the setup as in
 * progress and shows the page's own start card in its in-progress mode.
 */
using System.Collections.Immutable;
using Zensavex.App.ViewModels;

namespace Zensavex.Tests.App.Automation;

/// <summary>The editor's inspector and the library's setup card, on the automation page as the program wires it.</summary>
public sealed class InspectorAndSetupCardTests
{
    [Fact]
    public async Task A_selected_agent_nodes_project_is_an_editable_field_with_suggestions_not_a_pending_one()
    {
        await using var host = await AutomationHost.StartAsync();
        var page = new AutomationViewModel(host.Scopes);
        await page.ActivateAsync();
        await page.Library.CreateBlankCommand.ExecuteAsync(null);
        var editor = await AutomationHost.UntilAsync(() => page.Editor, "the new workflow's editor");
        editor.ShowYamlCommand.Execute(null);
        // The workflow keeps its own name, and A1 sets no repository, so the field is checked with
        // no value given.
        editor.Yaml.OnUserEdited($"""
            schemaVersion: 1
            name: {editor.Name}
            nodes:
              T1:
                type: trigger
                event: zensavex.manual
                next: A1
              A1:
                type: agent
                harness: claude
                instructions: Say hello.
            """);
        editor.ShowCanvasCommand.Execute(null);

        editor.Surface.Select(new WorkflowSelection(ImmutableArray.Create("A1"), null));
        var panel = Assert.IsType<WorkflowInspectorNodePanelViewModel>(editor.Inspector.Panel);
        var project = Assert.IsType<WorkflowInspectorTextFieldViewModel>(panel.FindField("repository"));
        Assert.NotEqual(WorkflowInspectorFieldViewModel.PendingTemplateKey, project.TemplateKey);
    }

    [Fact]
    public async Task Leaving_a_setup_with_an_open_draft_shows_the_librarys_setup_card_to_continue_it()
    {
        await using var host = await AutomationHost.StartAsync();
        var page = new AutomationViewModel(host.Scopes);
        await page.ActivateAsync();
        Assert.False(page.Library.HasSetupInProgress);

        await page.DescribeItCommand.ExecuteAsync(null);
        var setup = Assert.IsType<WorkflowSetupViewModel>(page.Setup);
        setup.BackCommand.Execute(null);

        Assert.True(page.Library.HasSetupInProgress);
        // Same checks for one shared instance, not two equal cards.
        Assert.Same(page.StartCard, page.Library.StartCard);
        Assert.True(page.StartCard.IsInProgressMode);
    }
}
