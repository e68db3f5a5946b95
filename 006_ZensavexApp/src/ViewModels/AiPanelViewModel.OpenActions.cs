using Zensavex.App.Services;
using Zensavex.Application.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

// Members of the panel that its pieces and callers use but no piece of the first commit defines,
// written from those callers and the members beside them.
public partial class AiPanelViewModel
{
    /// <summary>
    /// The startup a directory's tabs launch with: its staged override, else the current agent command.
    /// </summary>
    public TerminalStartup StartupFor(string dir) =>
        _startupOverrides.TryGetValue(dir, out var startup) ? startup : new TerminalStartup(AgentCommand, null);

    /// <summary>One locator's lookup; a locator that throws finds nothing, so the others still answer.</summary>
    private static async Task<AgentSessionRef?> FindSafeAsync(IAgentSessionLocator locator, string dir,
        string? claudeConfigDir, CancellationToken cancellationToken)
    {
        try
        {
            return await locator.FindLatestAsync(dir, claudeConfigDir, cancellationToken);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task OpenFileExternallyAsync(string path)
    {
        if (_scopeFactory is null || string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenFileAsync(path);
        }
        catch
        {
        }
    }

    private async Task OpenFolderExternallyAsync(string path)
    {
        if (_scopeFactory is null || string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenFolderAsync(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Opens a tab that resumes the agent session <paramref name="agentSessionId"/> in <paramref name="dir"/>,
    /// or starts the workspace's agent afresh when there is no id:
    /// beside the workspace's tabs when it is running, else as its first launch.
    /// </summary>
    public async Task OpenSessionAsync(string dir, Guid? repositoryId, string? agentSessionId)
    {
        if (string.IsNullOrWhiteSpace(dir))
            return;

        await RefreshAgentCommandAsync(false);
        var current = StartupFor(dir);
        var kind = AiHarness.InferKindFromCommandLine(current.Command) ?? AiHarness.InferKindFromCommandLine(AgentCommand);
        var startup = new TerminalStartup(string.IsNullOrWhiteSpace(agentSessionId)
            ? current.Command ?? AgentCommand
            : AiHarness.ComposeResumeCommand(kind ?? "claude", current.Command ?? AgentCommand, agentSessionId),
            null, current.ClaudeConfigDir);

        if (!HasPrimaryTab(dir))
        {
            _pendingFirstLaunchByDir[dir] = startup;
            await ShowWorkspaceAsync(dir, repositoryId);
            return;
        }

        await ShowWorkspaceAsync(dir, repositoryId);
        var tab = AddTabCore(dir, NextTitle(TabsFor(dir).Select(t => t.Title), AiHarness.TabTitleForKind(kind)), false, startup);
        SelectTab(tab.Key);
        OnRunningChanged();
    }

    /// <summary>
    /// Run before an onboarding launch's dialog closes: a pre-warmed worktree is never adopted by
    /// onboarding, so one still standing is discarded first.
    /// </summary>
    private async Task CloseSpeculationBeforeOnboardingCloseAsync(SpeculationHandle? speculation)
    {
        if (speculation is not null)
            await DiscardSpeculationAsync(speculation);
    }

    /// <summary>Opens a file the terminal linked in the panel's document tab.</summary>
    public void OpenMarkdownDocument(string directory, string path)
    {
        DocumentTabOpened = true;
        SelectedWorkspaceTab = WorkspaceTab.Document;
        _ = WorkspaceDocument.OpenAsync(System.IO.Path.Combine(directory, path));
    }

    /// <summary>The branch checked out in the shown workspace; null when there is none or git fails.</summary>
    public async Task<string?> ReadCurrentGitBranchAsync()
    {
        var dir = CurrentTerminalDirectory ?? _repoPath;
        if (_scopeFactory is null || dir is null)
            return null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<Zensavex.Domain.Interfaces.Git.IGitBranches>()
                .GetCurrentBranchAsync(dir);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
