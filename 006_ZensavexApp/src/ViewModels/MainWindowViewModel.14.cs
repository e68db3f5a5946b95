using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Git;
using Zensavex.Application.Services;
using Zensavex.App.Services.Ecosystem;
using Zensavex.Application.Services.Ecosystem;
using Zensavex.Application.Services.Ecosystem.Catalog;
using Zensavex.Application.UseCases.Ecosystem.Installation;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Entities.Ecosystem;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Enums.Ecosystem;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.App.ViewModels.AiPanel;
using Zensavex.App.ViewModels.FoundUps;
using Zensavex.App.ViewModels.Privacy;
using Zensavex.App.ViewModels.Registry;
using Zensavex.App.ViewModels.Plugins;
using Zensavex.App.ViewModels.Backlog;
using Zensavex.App.ViewModels.Inbox;
using Zensavex.App.ViewModels.RepoSetup;
using Zensavex.App.ViewModels.Github;
using Zensavex.App.ViewModels.GithubProject;
using Zensavex.App.ViewModels.Startup;
using Zensavex.App.ViewModels.Terminal;
using Zensavex.Application.UseCases.Git;
using Zensavex.Application.UseCases.Worktrees;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private bool EnterFolderSession(FolderSessionNodeViewModel session, Guid? focusRepositoryId)
    {
        if (RefuseHiddenFolderSession(session))
        {
            return false;
        }

        var folder = session.Folder ?? AllFolders.FirstOrDefault(f => f.Id == session.FolderId);
        if (folder is null)
        {
            return false;
        }

        // A preparation counts as live only while the AI panel still holds it for this session; a
        // session flagged as preparing without one falls through to the launchable check.
        var livePreparation = session.IsPreparing && (AiPanel?.HasLivePreparation(session.Id) ?? false);
        // Sessions awaiting recovery are let through even when they can't launch an agent. A
        // session being removed never is.
        var launchable = !session.IsBeingRemoved
            && (session.CanLaunchAgent || session.State == FolderSessionState.AwaitingRecovery);
        // When there is no panel, or nothing to show in it, the folder page opens with this
        // session selected. False tells the caller not to start an agent.
        if (AiPanel is null || (!livePreparation && !launchable))
        {
            ShowFolderPage();
            SelectFolderCore(folder);
            ShowFolderPageFor(folder, session);
            UpdateSidebarHighlights();
            return false;
        }

        Onboarding.NotifyWorkspaceShown(session.Path);
        Inbox.ClearAgentSessionsForWorktree(session.Path);
        AcknowledgeAgentStatus(session);
        if (CurrentFolder != folder)
        {
            CurrentFolder = folder;
        }
        // The workspace screen now shows the whole session, so any single worktree or selection is
        // cleared.
        CurrentWorktree = null;
        Selection = null;
        HighlightWorkspace(session);
        ShowWorkspaceScreen();
        PersistLastRepositoryAsync(folder.Id);
        // A live preparation replaces the review. False keeps the caller from opening an agent
        // over it.
        if (livePreparation)
        {
            ClearFolderReview();
            AiPanel.ShowFolderPreparation(session.Id);
            return false;
        }
        EnsureFolderReview(session, focusRepositoryId);
        return true;
    }

    private async Task OpenFolderSessionAgentAsync(FolderSessionNodeViewModel session, string agentSessionId, string cwd)
    {
        if (session is null)
        {
            await ShowUnknownFolderSessionAsync().ConfigureAwait(true);
            return;
        }

        if (!EnterFolderSession(session, focusRepositoryId: null))
        {
            return;
        }

        // An explicit agent session id wins. Otherwise the tracked session at the agent's cwd is
        // used, then the one at the session root, else null.
        var resumeAgentSessionId = string.IsNullOrWhiteSpace(agentSessionId)
            ? TrackedAgentSessionAt(cwd) ?? TrackedAgentSessionAt(session.Path)
            : agentSessionId;

        await AiPanel!.OpenFolderSessionAsync(session.Id, session.Path, resumeAgentSessionId).ConfigureAwait(true);
        // The review may have been replaced during the await, so the Git tab is revealed only when
        // the mounted review belongs to this same node.
        if (_folderReview is not null && ReferenceEquals(_folderReview.Session, session))
        {
            AiPanel.RevealGitTab();
        }
    }

    /// <summary>
    /// Keys in _sessionByCwd are compared in normalized form, so the lookup normalizes the path
    /// too.
    /// </summary>
    private string TrackedAgentSessionAt(string path)
        => _sessionByCwd.TryGetValue(WorkspacePathMatcher.Normalize(path), out var sessionId) ? sessionId : null;

    private void FocusFolderSession(FolderSessionNodeViewModel session)
    {
        if (session is null)
        {
            _ = ShowUnknownFolderSessionAsync();
            return;
        }

        Inbox.ClearAgentSessionsForWorktree(session.Path);
        AcknowledgeAgentStatus(session);
        SelectFolderSessionCore(session);
        if (IsWorkspaceTabSelected)
        {
            AiPanel?.ShowAiTerminal();
        }
    }

    /// <summary>
    /// True with a null owner means the path belongs to a folder session the sidebar has no node
    /// for, so the caller shows the unknown-session dialog. False means no folder session claims
    /// the path. The checks run in order: the row's own owner, then the sidebar tree, then the
    /// panel's workspace roots.
    /// </summary>
    private bool TryResolveFolderSessionOwner(string path, WorktreeNodeViewModel row, out FolderSessionNodeViewModel owner)
    {
        owner = row?.OwningFolderSession;
        if (owner is not null)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Only a folder-session match counts here. A worktree or standalone match falls through to
        // the panel.
        if (ResolveStatusNodeByPath(path) is FolderSessionNodeViewModel byTree)
        {
            owner = byTree;
            return true;
        }

        var rootPath = AiPanel?.FolderSessionWorkspaceRootOf(path);
        if (rootPath is null)
        {
            return false;
        }

        owner = FindFolderSessionByPath(rootPath);
        return true;
    }

    /// <summary>
    /// True means the row was handled, either by selecting its owner or by showing the
    /// unknown-session dialog.
    /// </summary>
    private bool RouteToOwningFolderSession(WorktreeNodeViewModel row)
    {
        if (!TryResolveFolderSessionOwner(row.Path, row, out var owner))
        {
            return false;
        }

        if (owner is not null)
        {
            SelectFolderSessionCore(owner, row.RepositoryId);
        }
        else
        {
            _ = ShowUnknownFolderSessionAsync();
        }

        return true;
    }

    private Task ShowUnknownFolderSessionAsync()
        => ShowErrorDialogAsync("Couldn't open the folder session",
            "This belongs to a folder session the sidebar doesn't show yet, so Zensavex won't start an agent in it. Open the session from its folder once it appears.");

    private string FolderNameOf(FolderSessionNodeViewModel session)
    {
        var folder = session.Folder ?? AllFolders.FirstOrDefault(f => f.Id == session.FolderId);
        return folder?.DisplayName ?? "its folder";
    }

    /// <summary>
    /// Returns null when no tab carries this session key.
    /// </summary>
    private string TabKeyOfSession(string sessionKey)
        => _agentSessionByTab.FirstOrDefault(kv => kv.Value.SessionKey == sessionKey).Key;

    /// <summary>
    /// A session key is pinned to the first folder or standalone session it resolves to. Later cwd
    /// changes then don't move it. Pins whose node has gone are dropped and resolved again.
    /// </summary>
    internal WorkspaceRowViewModel ResolveStatusNode(string sessionKey, string cwd)
    {
        if (!string.IsNullOrEmpty(sessionKey))
        {
            if (_folderSessionBySessionKey.TryGetValue(sessionKey, out var stickyFolderId))
            {
                if (FindFolderSessionById(stickyFolderId) is { } node)
                {
                    return node;
                }
                _folderSessionBySessionKey.Remove(sessionKey);
            }

            if (_standaloneSessionBySessionKey.TryGetValue(sessionKey, out var stickyStandaloneId))
            {
                if (FindStandaloneSessionById(stickyStandaloneId) is { } node)
                {
                    return node;
                }
                _standaloneSessionBySessionKey.Remove(sessionKey);
            }

            // The tab's directory is tried before the reported cwd.
            var tabKey = TabKeyOfSession(sessionKey);
            if (tabKey is not null && AiPanel?.DirectoryOfTab(tabKey) is { } tabPath)
            {
                if (FindFolderSessionByPath(tabPath) is { } folderByTab)
                {
                    _folderSessionBySessionKey[sessionKey] = folderByTab.Id;
                    return folderByTab;
                }

                if (FindStandaloneSessionByPath(tabPath) is { } standaloneByTab)
                {
                    _standaloneSessionBySessionKey[sessionKey] = standaloneByTab.Id;
                    return standaloneByTab;
                }
            }
        }

        // With no pin, no tab match and no cwd, there is nothing to resolve.
        if (string.IsNullOrEmpty(cwd))
        {
            return null;
        }

        var node2 = ResolveStatusNodeByPath(cwd);
        // Only folder and standalone sessions are pinned. A plain worktree match is resolved again
        // each time.
        if (!string.IsNullOrEmpty(sessionKey))
        {
            if (node2 is FolderSessionNodeViewModel folder)
            {
                _folderSessionBySessionKey[sessionKey] = folder.Id;
            }
            else if (node2 is StandaloneSessionNodeViewModel standalone)
            {
                _standaloneSessionBySessionKey[sessionKey] = standalone.Id;
            }
        }

        return node2;
    }

    private void ForgetStickySessionKey(string sessionKey)
    {
        _folderSessionBySessionKey.Remove(sessionKey);
        _standaloneSessionBySessionKey.Remove(sessionKey);
    }

    /// <summary>
    /// Worktrees, folder sessions and standalone sessions all compete for the best path match. A
    /// worktree owned by a folder session is reported as that session.
    /// </summary>
    internal WorkspaceRowViewModel ResolveStatusNodeByPath(string path)
    {
        var row = WorkspacePathMatcher.BestMatch(
            path,
            AllRepositories.SelectMany(r => r.Worktrees).Cast<WorkspaceRowViewModel>()
                .Concat(AllFolderSessions)
                .Concat(AllStandaloneSessions),
            r => r.Path);

        return row is WorktreeNodeViewModel wt && wt.OwningFolderSession is { } owner
            ? owner
            : row;
    }

    private void ForgetStickyFolderSessionKeys(Guid sessionId)
    {
        // The keys are copied first because removing from a dictionary while enumerating it
        // throws.
        foreach (var key in _folderSessionBySessionKey.Where(kv => kv.Value == sessionId).Select(kv => kv.Key).ToList())
        {
            _folderSessionBySessionKey.Remove(key);
        }
    }

    private void ForgetStickyStandaloneSessionKeys(Guid sessionId)
    {
        foreach (var key in _standaloneSessionBySessionKey.Where(kv => kv.Value == sessionId).Select(kv => kv.Key).ToList())
        {
            _standaloneSessionBySessionKey.Remove(key);
        }
    }

    private void ForgetDeletedFolderSessionAgentState(FolderSessionNodeViewModel session)
    {
        ForgetTrackerSessionsOf(session);
        Inbox.ClearAgentSessionsForWorktree(session.Path);
        // The rail rebuild and dashboard notice run only when there was a status to clear.
        if (!session.HasAgentStatus)
        {
            return;
        }
        session.ClearAgentStatus();
        RebuildRailWorkspaces();
        Dashboard.NotifyAgentStatusChanged();
    }

    internal FolderSessionReviewViewModel CurrentFolderReview => _folderReview;

    /// <summary>
    /// On screen means the workspace tab is active, the Git tab is opened and selected, and the
    /// panel hosts this exact review.
    /// </summary>
    private bool IsFolderReviewOnScreen
        => _folderReview is not null
        && SelectedActivityTab == ActivityTab.Workspace
        && AiPanel is { GitTabOpened: true, IsGitTabSelected: true }
        && ReferenceEquals(AiPanel.FolderReview, _folderReview);

    private void EnsureFolderReview(FolderSessionNodeViewModel session, Guid? focusRepositoryId)
    {
        if (AiPanel is null || _scopeFactory is null)
        {
            return;
        }

        var existing = _folderReview;
        // Reuse needs both the same id and the same node instance. A rebuilt node with the same id
        // gets a fresh review.
        if (existing is not null && existing.SessionId == session.Id && ReferenceEquals(existing.Session, session))
        {
            AiPanel.FolderReview = existing;
            if (focusRepositoryId is { } repositoryId)
            {
                existing.FocusRepository(repositoryId);
            }
            return;
        }

        ClearFolderReview();
        var review = new FolderSessionReviewViewModel(
            session,
            _scopeFactory,
            FindWorktreeById,
            ShowCoauthors);
        review.Loose.Toasts = Toasts;
        review.DetailCreated += OnFolderReviewDetailCreated;
        review.DiscardRequested += OnFolderReviewDiscardRequested;
        review.MergeRequested += OnFolderReviewMergeRequested;
        _folderReview = review;
        AiPanel.FolderReview = review;
        // Loading runs in the background. The review is mounted before it finishes.
        _ = review.LoadAsync(focusRepositoryId);
    }

    private (bool Mounted, bool OnScreen) FolderReviewHostedAlone(Guid sessionId)
    {
        var review = _folderReview;
        // Mounted means this session's review is in the panel with no single workspace selected.
        // OnScreen additionally needs it visible.
        var mounted = review is not null
            && review.SessionId == sessionId
            && AiPanel is not null
            && ReferenceEquals(AiPanel.FolderReview, review)
            && AiPanel.SelectedWorkspacePath is null;
        return (mounted, mounted && IsFolderReviewOnScreen);
    }

    private void ClearFolderReview()
    {
        var review = _folderReview;
        if (review is null)
        {
            return;
        }

        _folderReview = null;
        review.DetailCreated -= OnFolderReviewDetailCreated;
        review.DiscardRequested -= OnFolderReviewDiscardRequested;
        review.MergeRequested -= OnFolderReviewMergeRequested;
        // Details were wired as they were created, so each one is unwired before the review
        // detaches.
        foreach (var detail in review.CreatedDetails)
        {
            UnwireWorktreeDetail(detail);
        }
        review.Detach();
        // The panel is cleared only if it still hosts this review. Another one may already be
        // mounted.
        if (AiPanel is not null && ReferenceEquals(AiPanel.FolderReview, review))
        {
            AiPanel.FolderReview = null;
        }
    }

    private void OnFolderReviewDetailCreated(object sender, WorktreeDetailViewModel detail)
    {
        WireWorktreeDetail(detail, hosted: true);
        // The detail BASE prompt answers on behalf of the member worktree, resolved from the
        // composite's repository group rather than the sidebar — so it's wired here, once, with
        // the repository it's building for.
        if (sender is not FolderSessionReviewViewModel composite)
        {
            return;
        }
        // These values are copied into locals so the resolver doesn't read the composite later.
        // Without a matching group, the node's display name stands in for the relative path.
        var sessionId = composite.SessionId;
        var group = composite.Groups.OfType<FolderReviewRepositoryGroupViewModel>()
            .FirstOrDefault(g => ReferenceEquals(g.Detail, detail));
        var relativePath = group?.RelativePath ?? detail.Node.DisplayName;
        var worktreeId = detail.Node.Id;
        var repositoryId = detail.Node.RepositoryId;
        detail.PullRequestBaseResolver = () => ResolveFolderPullRequestBaseAsync(sessionId, worktreeId, relativePath, repositoryId);
    }

    /// <summary>
    /// This is an async void event handler, so any exception must be caught here rather than
    /// escape.
    /// </summary>
    private async void OnHostedWorktreeDeleteRequested(object sender, System.EventArgs e)
    {
        if (sender is not WorktreeDetailViewModel detail)
        {
            return;
        }
        try
        {
            if (!await RefuseFolderSessionMemberDeleteAsync(detail.Node).ConfigureAwait(true))
            {
                await ShowErrorDialogAsync("This workspace is part of a folder session", "It belongs to a folder session. Discard that session to remove it.").ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Refusing a folder session member's delete failed");
        }
    }

    private void OnFolderReviewDiscardRequested(object sender, System.EventArgs e)
    {
        if (sender is FolderSessionReviewViewModel review)
        {
            // The current sidebar node for the id is preferred. The review's own node is the
            // fallback when the sidebar no longer has one.
            _ = DiscardFolderSessionAsync(FindFolderSessionById(review.SessionId) ?? review.Session);
        }
    }

    private WorktreeNodeViewModel FindWorktreeById(Guid worktreeId)
        => AllRepositories.SelectMany(r => r.Worktrees).FirstOrDefault(w => w.Id == worktreeId);

    private System.Collections.Generic.IEnumerable<WorktreeNodeViewModel> MemberNodesOf(FolderSessionNodeViewModel session)
        => AllRepositories.SelectMany(r => r.Worktrees).Where(w => ReferenceEquals(w.OwningFolderSession, session));

    private System.Threading.Tasks.Task RefreshFolderSessionReviewCountAsync(
        FolderSessionNodeViewModel session,
        Zensavex.Domain.Enums.AgentEventKind kind)
    {
        // No counts are read while a session is preparing, being removed or needing recovery.
        if (_scopeFactory is null || session.IsPreparing || session.IsBeingRemoved || session.NeedsRecovery)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        // No count is read while this session's review is on screen.
        if (IsFolderReviewOnScreen && _folderReview.SessionId == session.Id)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        var now = System.DateTime.UtcNow;
        var blockingStatus = kind is Zensavex.Domain.Enums.AgentEventKind.NeedsAttention
            or Zensavex.Domain.Enums.AgentEventKind.WorkCompleted
            or Zensavex.Domain.Enums.AgentEventKind.Exited;
        // NeedsAttention, WorkCompleted and Exited bypass the interval. Other events are throttled
        // per session.
        if (!blockingStatus
            && _folderSessionCountRefreshedAt.TryGetValue(session.Id, out var lastCheckedAt)
            && now - lastCheckedAt < ReviewCountRefreshInterval)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }
        // The time is stamped before reading, so a failed read still holds off retries until the
        // interval passes.
        _folderSessionCountRefreshedAt[session.Id] = now;

        return FolderSessionCountRefresh = ReadFolderSessionCountAsync(session);
    }

    private async System.Threading.Tasks.Task ReadFolderSessionCountAsync(FolderSessionNodeViewModel session)
    {
        // Tickets are taken before the await, so the results are applied against the reads begun
        // here.
        var sessionTicket = session.BeginReviewRead();
        var members = MemberNodesOf(session)
            .ToDictionary(n => n.Id, n => (Node: n, Ticket: n.BeginReviewRead()));
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var review = scope.ServiceProvider.GetService<Zensavex.Application.Services.FolderSessions.IFolderSessionReviewService>();
            if (review is null)
            {
                return;
            }
            var count = await review.GetChangeCountAsync(session.Id).ConfigureAwait(true);
            var checkedAt = System.DateTime.UtcNow;
            session.ApplyCompositeReview(count.Total, sessionTicket, checkedAt);
            foreach (var repository in count.Repositories)
            {
                // Repositories without a worktree id or a review, or no longer members, are
                // skipped.
                if (repository is { WorktreeId: { } worktreeId, Review: { } repositoryReview }
                    && members.TryGetValue(worktreeId, out var member))
                {
                    member.Node.ApplyReview(repositoryReview, member.Ticket, checkedAt);
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Refreshing the change count of folder session {SessionId} failed", session.Id);
        }
    }

    private static string HarnessNameOf(FolderSessionNodeViewModel session)
        => Zensavex.App.ViewModels.AiPanel.AgentCardFacts.IsPresetHarness(session.HarnessKind)
            ? session.HarnessDisplayName
            : "The agent";

    private System.Collections.Generic.IReadOnlyList<string> FolderSessionRepositoryNames(FolderSessionNodeViewModel session)
        => session.Repositories
            .Select(r =>
                (r.RepositoryId is { } id
                    ? AllRepositories.FirstOrDefault(n => n.Id == id)?.DisplayName
                    : null) ?? LeafOf(r.SourceRelativePath))
            .Distinct(System.StringComparer.Ordinal)
            .ToList();

    private static string LeafOf(string relativePath)
    {
        // For example, "src\api/" gives "api". A path with no separator returns whole after
        // trimming.
        var trimmed = relativePath.TrimEnd('/', '\\');
        var separator = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        return separator < 0 ? trimmed : trimmed[(separator + 1)..];
    }

    private async Task AfterFolderSessionDiscardedAsync(FolderSessionNodeViewModel session, Zensavex.Application.Dto.FolderSessions.FolderSessionDiscardResult result)
    {
        // The refresh logs its own failures, so the notice below still runs.
        await RefreshAfterFolderSessionChangeAsync(session.Id);
        RefreshFirstLaunchAfterRemoval();

        try
        {
            if (result.Completed)
            {
                Toasts.Show(
                    "Session discarded: " + session.DisplayName,
                    undoAction: null,
                    onDismissed: null,
                    duration: null);
            }
            else
            {
                await ShowFolderSessionLeftBehindDialogAsync(session, result);
            }
        }
        catch (Exception ex)
        {
            // The discard has already happened. Only the notice failed.
            _logger?.LogWarning(ex, "Folder session {SessionId} was discarded, but its left-behind notice failed", session.Id);
        }
    }

    private async Task RefreshAfterFolderSessionChangeAsync(Guid sessionId)
    {
        try
        {
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Refreshing after a change to folder session {SessionId} failed", sessionId);
        }
    }

    private async Task ShowFolderSessionLeftBehindDialogAsync(FolderSessionNodeViewModel session, Zensavex.Application.Dto.FolderSessions.FolderSessionDiscardResult result)
    {
        if (_dialogService is null)
        {
            return;
        }
        var count = result.PathsLeftBehind.Count;
        // A count of 1 gives "1 item" and 3 gives "3 items".
        var message = (count == 1 ? "1 item" : $"{count} items")
            + " in the session's folder couldn't be deleted. Zensavex tries again the next time it starts.";
        if (!string.IsNullOrWhiteSpace(result.Detail))
        {
            message += " " + result.Detail;
        }
        // The session path is shown when no left-behind path is reported.
        var shown = result.PathsLeftBehind.FirstOrDefault() ?? session.Path;
        var dialog = new Zensavex.App.ViewModels.Startup.WorktreeRemoveFailedDialogViewModel(session.DisplayName, message, shown);
        var showFolder = await _dialogService.ShowDialogAsync<bool>(dialog).ConfigureAwait(true);
        if (!showFolder || _filesystemOpener is null)
        {
            return;
        }
        try
        {
            // For a file or a missing path, its parent folder opens. When there is no parent, the
            // path is used as is.
            var path = System.IO.Directory.Exists(shown)
                ? shown
                : System.IO.Path.GetDirectoryName(shown) ?? shown;
            await _filesystemOpener.OpenFolderAsync(path).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Revealing what folder session {SessionId} left behind failed", session.Id);
            Toasts.Show("Couldn't open the folder: " + ex.Message, undoAction: null, onDismissed: null, duration: null);
        }
    }

    private void OnFolderReviewMergeRequested(object sender, FolderReviewRepositoryGroupViewModel group)
    {
        if (sender is FolderSessionReviewViewModel review)
        {
            FolderRepositoryMerge = MergeFolderRepositoryAsync(FindFolderSessionById(review.SessionId) ?? review.Session, group);
        }
    }

    internal async Task MergeFolderRepositoryAsync(FolderSessionNodeViewModel session, FolderReviewRepositoryGroupViewModel group)
    {
        if (_scopeFactory is null || group.WorktreeId is not { } worktreeId)
        {
            return;
        }

        // Only a mounted review of this session carries IsMerging. Without one, no flag is checked
        // or set.
        var review = _folderReview is { } r && r.SessionId == session.Id ? r : null;
        if (review?.IsMerging == true)
        {
            return;
        }

        if (review is not null)
        {
            review.IsMerging = true;
        }
        try
        {
            await MergeFolderRepositoryCoreAsync(session, group, worktreeId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Merging a repository of folder session {SessionId} failed", session.Id);
        }
        finally
        {
            // The flag is reset even on failure, on the review captured above, even if another has
            // been mounted since.
            if (review is not null)
            {
                review.IsMerging = false;
            }
        }
    }
}
