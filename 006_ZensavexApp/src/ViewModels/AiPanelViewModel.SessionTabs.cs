using Zensavex.App.Services;
namespace Zensavex.App.ViewModels;

/// <summary>
/// AI panel members MainWindowViewModel calls that no piece defined, written from their callers
/// over the panel's own tab and document members.
/// </summary>
public partial class AiPanelViewModel
{
    /// <summary>Rereads the open document tab when it is the selected one and its file changed.</summary>
    internal void TickDocumentRefresh(bool windowActive)
    {
        if (SelectedWorkspaceTab == WorkspaceTab.Document)
            _ = WorkspaceDocument.RefreshIfChangedAsync();
    }

    /// <summary>Opens a tab in <paramref name="dir"/> that runs the teleport <paramref name="command"/>.</summary>
    public async Task OpenTeleportTabAsync(string dir, Guid? repositoryId, string command)
    {
        var current = StartupFor(dir);
        var startup = new TerminalStartup(command, null, current.ClaudeConfigDir);
        if (!HasPrimaryTab(dir))
        {
            _pendingFirstLaunchByDir[dir] = startup;
            await ShowWorkspaceAsync(dir, repositoryId);
            return;
        }
        await ShowWorkspaceAsync(dir, repositoryId);
        var tab = AddTabCore(dir, NextTitle(TabsFor(dir).Select(t => t.Title), "Teleport"), false, startup);
        SelectTab(tab.Key);
    }

    /// <summary>
    /// Opens a tab resuming the agent session <paramref name="sessionId"/> of <paramref name="harnessKind"/>;
    /// returns an error text, or null once the tab is opened.
    /// </summary>
    public async Task<string?> OpenAgentSessionAsync(string dir, Guid? repositoryId, string? harnessKind, string? sessionId, object? profile)
    {
        if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(sessionId))
            return "The agent session has no id to resume.";
        await RefreshAgentCommandAsync(false);
        var current = StartupFor(dir);
        var kind = harnessKind ?? AiHarness.InferKindFromCommandLine(current.Command) ?? "claude";
        var startup = new TerminalStartup(
            AiHarness.ComposeResumeCommand(kind, current.Command ?? AgentCommand, sessionId), null, current.ClaudeConfigDir);
        if (!HasPrimaryTab(dir))
        {
            _pendingFirstLaunchByDir[dir] = startup;
            await ShowWorkspaceAsync(dir, repositoryId);
            return null;
        }
        await ShowWorkspaceAsync(dir, repositoryId);
        var tab = AddTabCore(dir, NextTitle(TabsFor(dir).Select(t => t.Title), AiHarness.TabTitleForKind(kind)), false, startup);
        SelectTab(tab.Key);
        return null;
    }
}
