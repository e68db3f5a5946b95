using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Services;
using Zensavex.App.Services.Automation;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Model;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.Tests.App.Automation;

/// <summary>
/// The setup assistant on the automation page, with the program's headless model asking the
/// Claude Code stand-in (stubs/agent-cli/claude) in place of the real CLI.
/// </summary>
public sealed class SetupAssistantTests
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
    public async Task Described_in_the_users_words_the_assistant_proposes_a_workflow_through_the_agent_cli()
    {
        var claude = StandIn();
        await using var host = await AutomationHost.StartAsync(services =>
            services.AddSingleton<IHeadlessModel>(sp => new AgentCliHeadlessModel(
                sp.GetRequiredService<IAutomationPaths>(),
                name => name == "claude" ? claude : null,
                (invocation, timeout, ct) => AgentCliRunner.RunAsync(invocation, timeout, AgentCliHeadlessModel.MaxOutputChars, ct))));
        var page = new AutomationViewModel(host.Scopes);
        await page.ActivateAsync();

        // "Describe it yourself": the assistant opens over the library and asks for the routine.
        await page.DescribeItCommand.ExecuteAsync(null);
        var setup = Assert.IsType<WorkflowSetupViewModel>(page.Setup);
        Assert.False(page.HasLibrary);

        setup.Draft = "Every morning sum up my commits";
        await setup.SendCommand.ExecuteAsync(null);
        for (var i = 0; i < 200 && setup.Snapshot.Proposal is null && setup.Snapshot.Failure is null; i++)
            await Task.Delay(50);

        Assert.Null(setup.Snapshot.Failure);
        var proposal = Assert.IsType<SetupProposal>(setup.Snapshot.Proposal);
        Assert.Equal("Every morning sum up my commits", proposal.Name);
        Assert.Contains("zensavex.manual", proposal.Yaml);
        // The user's words stand in the conversation the page shows.
        Assert.Contains(setup.Messages, m => m.IsUser && m.Text == "Every morning sum up my commits");
    }
}
