using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Onboarding;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Members the other pieces of the main window's view model call and that no piece defines,
/// written from those callers.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>The setting the last selected repository or folder is kept under.</summary>
    private const string LastRepositorySettingKey = "ui.lastRepositoryId";

    /// <summary>The setting the expanded sidebar width is kept under.</summary>
    private const string SidebarWidthSettingKey = "ui.sidebarWidth";

    /// <summary>Whether the first launch runs in a standalone session (it names one).</summary>
    private static bool HasStandaloneSession(OnboardingAttempt attempt) => attempt.StandaloneSessionId is not null;

    /// <summary>The sidebar's standalone session with this id, or null.</summary>
    private StandaloneSessionNodeViewModel? FindStandaloneSessionById(Guid? sessionId) =>
        sessionId is { } id ? AllStandaloneSessions.FirstOrDefault(s => s.Id == id) : null;

    /// <summary>
    /// Shows the first <see cref="StandaloneSessionsShownByDefault"/> standalone sessions, or all of
    /// them once the user asked to, and says whether any are hidden.
    /// </summary>
    private void SyncStandaloneSessionRows()
    {
        // A folder's session is listed under its folder, not among the sessions with no project.
        var projectless = AllStandaloneSessions.Where(IsProjectlessRow).ToList();
        var shown = ShowAllStandaloneSessions
            ? projectless
            : projectless.Take(StandaloneSessionsShownByDefault).ToList();
        if (!shown.SequenceEqual(StandaloneSessions))
        {
            StandaloneSessions.Clear();
            foreach (var session in shown)
            {
                StandaloneSessions.Add(session);
            }
        }
        HasStandaloneSessions = projectless.Count > 0;
        HasHiddenStandaloneSessions = projectless.Count > shown.Count;
    }

    /// <summary>Remembers the selected repository or folder for the next start.</summary>
    private async Task PersistLastRepositoryAsync(Guid id)
    {
        if (_scopeFactory is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ISettingsService>().SetAsync(LastRepositorySettingKey, id.ToString());
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Remembering the last repository failed");
        }
    }

    /// <summary>The repository or folder selected when the app last ran, or null.</summary>
    private async Task<Guid?> ReadLastRepositoryIdAsync()
    {
        if (_scopeFactory is null) return null;
        using var scope = _scopeFactory.CreateScope();
        var stored = await scope.ServiceProvider.GetRequiredService<ISettingsService>().GetAsync(LastRepositorySettingKey);
        return Guid.TryParse(stored, out var id) ? id : null;
    }

    /// <summary>Selects the remembered repository, or folder, when it is still in the sidebar.</summary>
    private void RestoreLastRepository(Guid? id)
    {
        if (id is not { } wanted) return;
        if (AllRepositories.FirstOrDefault(r => r.Id == wanted) is { } repository)
        {
            SelectRepository(repository);
        }
        else if (AllFolders.FirstOrDefault(f => f.Id == wanted) is { } folder)
        {
            SelectFolder(folder);
        }
    }

    /// <summary>Keeps the expanded sidebar width the splitter was dragged to.</summary>
    internal async Task PersistSidebarWidthAsync()
    {
        if (_scopeFactory is null || !IsSidebarExpanded) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ISettingsService>().SetAsync(
                SidebarWidthSettingKey, SidebarWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Remembering the sidebar width failed");
        }
    }

    /// <summary>Puts back the kept sidebar width, held between the expanded bounds.</summary>
    private async Task RestoreSidebarWidthAsync()
    {
        if (_scopeFactory is null) return;
        using var scope = _scopeFactory.CreateScope();
        var stored = await scope.ServiceProvider.GetRequiredService<ISettingsService>().GetAsync(SidebarWidthSettingKey);
        if (!double.TryParse(stored, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var width)) return;
        _rememberedExpandedWidth = Math.Clamp(width, SidebarExpandedMinWidth, SidebarExpandedMaxWidth);
        if (IsSidebarExpanded)
        {
            SidebarWidth = _rememberedExpandedWidth;
        }
    }

    /// <summary>
    /// Forgets the agent state of a standalone session the service no longer lists, as
    /// <see cref="ForgetDeletedWorktreeAgentState"/> does for a deleted worktree.
    /// </summary>
    private void ForgetDeletedStandaloneSessionAgentState(StandaloneSessionNodeViewModel session)
    {
        ForgetTrackerSessionsOf(session);
        Inbox.ClearAgentSessionsForWorktree(session.Path);
        if (!session.HasAgentStatus)
        {
            return;
        }

        session.ClearAgentStatus();
        RebuildRailWorkspaces();
        Dashboard.NotifyAgentStatusChanged();
    }

    /// <summary>Whether a terminal is open in the agent panel for this folder.</summary>
    private bool HasLiveTerminal(string? path) => path is not null && AiPanel?.HasPrimaryTerminal(path) == true;
    /// <summary>
    /// A worktree made by a detail view (a branch or pull request checked out): the sidebar is
    /// refreshed and the new workspace focused.
    /// </summary>
    private void OnWorktreeCreated(object? sender, Zensavex.Application.Dto.PrCheckoutResult result)
        => _ = FocusCreatedWorkspaceAsync(result.WorktreePath);

    /// <summary>
    /// The worktree detail's delete button: the worktree goes with its branch, after the user
    /// confirms as DeleteBranchAsync asks. The detail shows the open workspace, which
    /// DeleteBranchAsync refuses (switch away first), so the confirmation and delete run here.
    /// </summary>
    private async void OnWorktreeDeleted(object? sender, EventArgs e)
    {
        if (sender is not WorktreeDetailViewModel { Node: var node } || _scopeFactory is null)
            return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var merged = await scope.ServiceProvider.GetRequiredService<IWorktreeService>().IsBranchMergedIntoDefaultAsync(node.Id);
            if (await scope.ServiceProvider.GetRequiredService<Zensavex.App.Services.IConfirmDialogService>().ConfirmDeleteBranchAsync(
                    node.BranchName ?? node.DisplayName, isUnmerged: !merged, await HasUncommittedChangesAsync(node.Id)))
                await DeleteWorktreeOptimisticAsync(node, deleteLocalBranch: node.BranchName is not null, forceBranchDelete: !merged,
                    successMessage: $"Deleted workspace '{node.DisplayName}'.");
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Deleting the workspace from its Git tab failed");
        }
    }
    /// <summary>
    /// The standalone session whose folder holds <paramref name="path"/> (the deepest match), or null.
    /// </summary>
    private StandaloneSessionNodeViewModel? StandaloneSessionAt(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        return AllStandaloneSessions
            .Where(s => !string.IsNullOrEmpty(s.Path) && IsSameOrUnderPath(path, s.Path))
            .MaxBy(s => s.Path.Length);
    }

    /// <summary>
    /// Opens a standalone session as a workspace is opened: its unread agent items are cleared,
    /// it is highlighted in the sidebar and the agent panel shows it in the session's own scope
    /// (whose ended card offers Relaunch).
    /// </summary>
    private async Task SelectStandaloneSessionAsync(StandaloneSessionNodeViewModel session)
    {
        Onboarding.NotifyWorkspaceShown(session.Path);
        Inbox.ClearAgentSessionsForWorktree(session.Path);
        AcknowledgeAgentStatus(session);
        if (!EnterStandaloneSession(session)) return;
        await OpenStandaloneSessionAgentAsync(session, () => AiPanel.ShowWorkspaceAsync(session.Path, null));
    }

    /// <summary>After a standalone session is created: refresh the sidebar and open the new session.</summary>
    private async Task FocusCreatedStandaloneSessionAsync(string root)
    {
        await RefreshAsync();
        if (StandaloneSessionAt(root) is { } created)
            await SelectStandaloneSessionAsync(created);
    }
}
