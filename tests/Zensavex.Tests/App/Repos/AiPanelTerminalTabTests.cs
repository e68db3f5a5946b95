using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Tests.App.Folders;
using Zensavex.Tests.Application;
using static Zensavex.Tests.App.Folders.FolderPageMainWindowTests;

namespace Zensavex.Tests.App.Repos;

public sealed class AiPanelTerminalTabTests
{
    [Fact]
    public async Task Showing_a_new_worktree_in_the_agent_panel_opens_its_primary_terminal_tab_with_the_agent_startup()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.Repository(host.Root);
        var (repositoryId, _) = await RepoFixtures.AddAsync(host, path);

        string worktreePath;
        using (var scope = host.Scopes.CreateScope())
        {
            worktreePath = await scope.ServiceProvider.GetRequiredService<ITerminalWorktreeService>()
                .CreateTerminalWorktreeAsync(repositoryId, "main", harnessKind: "claude",
                    initialPrompt: "Explain the greeting");
        }

        // The panel as the main window builds it, over the application's scopes.
        var panel = new AiPanelViewModel(host.Scopes);

        await panel.ShowWorkspaceAsync(worktreePath, repositoryId);

        Assert.Equal(worktreePath, panel.SelectedWorkspacePath);
        var tab = Assert.Single(panel.LiveTabs);
        Assert.True(tab.IsPrimary);
        Assert.Equal(worktreePath, tab.Directory);
        Assert.Equal(tab.Key, panel.CurrentSessionKey);
        Assert.True(panel.IsTerminalHostVisible);
        // The startup the view's terminal session launches with: the agent command in the worktree.
        var startup = panel.LaunchStartupForTab(tab);
        Assert.Equal("claude", AiHarnessKindOf(startup.Command));

        // Showing it again keeps the one running tab instead of spawning another.
        await panel.ShowWorkspaceAsync(worktreePath, repositoryId);
        Assert.Single(panel.LiveTabs);
    }

    [Fact]
    public async Task Opening_a_workspace_with_no_session_id_starts_its_agent_afresh()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.Repository(host.Root);
        var (repositoryId, _) = await RepoFixtures.AddAsync(host, path);
        var window = FolderPageMainWindowTests.NewWindow(host.Services, Answering<Zensavex.App.Services.IDialogService>.Create((_, _) => null));
        await window.RefreshAsync();

        // `zensavex open <path>` with no --session-id, as the pipe's handler passes it to the main window.
        await window.HandleSessionOpenRequestAsync(new SessionOpenRequest(path, null));

        var tab = Assert.Single(window.AiPanel.LiveTabs);
        Assert.True(tab.IsPrimary);
        Assert.Equal(path, tab.Directory);
        // The agent command itself: no earlier session resumed or continued.
        var command = window.AiPanel.LaunchStartupForTab(tab).Command;
        Assert.Equal("claude", AiHarnessKindOf(command));
        Assert.DoesNotContain("--resume", command);
        Assert.DoesNotContain("--continue", command);

        // With that workspace shown, another one beside the repository's folder: the window selects it and starts its agent.
        var other = Path.Combine(host.Root, "repo-feat");
        using (var scope = host.Scopes.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IWorktreeService>().CreateWorktreeAsync(new(repositoryId, other, "feat", true, "main"));
        await window.RefreshAsync();
        await window.HandleSessionOpenRequestAsync(new SessionOpenRequest(other, null));
        Assert.Equal(other, window.CurrentWorktree?.Path);
        Assert.Equal(other, window.AiPanel.SelectedWorkspacePath);
        Assert.Contains(window.AiPanel.CurrentTerminalTabs, t => t.IsPrimary);
    }

    [Fact]
    public void A_kitty_notification_sent_in_chunks_shows_its_whole_text()
    {
        var scanner = new Zensavex.App.Services.TerminalSignalScanner();
        var signals = new List<Zensavex.App.Services.TerminalSignal>();

        // OSC 99 with d=0 marks a chunk; the body arrives in two chunks before the closing one.
        scanner.Scan("\u001b]99;i=1:d=0:p=body;Build fin\u001b\\"u8, signals);
        scanner.Scan("\u001b]99;i=1:d=1:p=body;ished on main\u001b\\"u8, signals);

        var notification = Assert.Single(signals);
        Assert.Equal("Build finished on main", notification.Text);
    }

    private static string? AiHarnessKindOf(string? command) => Zensavex.App.Services.AiHarness.InferKindFromCommandLine(command);
}
