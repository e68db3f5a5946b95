using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using Avalonia.Controls;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>Point each listed repository and worktree at the folder session that refreshed it, so a repository
    /// in several sessions highlights the one that assigned it. SessionWorktreePath covers a worktree
    /// whose sidecar isn't recorded yet (the report can claim it first).</summary>
    private void MapNestedSessionRows()
    {
        // Sidecar ids win over paths: a worktree whose Id is recorded maps there even when its
        // path also matches another session.
        var bySidecarId = new Dictionary<Guid, FolderSessionNodeViewModel>();
        // Path keys follow the platform's file system case rule, so on Windows two spellings
        // differing only in case find the same session.
        var bySessionPath = new Dictionary<string, FolderSessionNodeViewModel>(
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var session in AllFolders.SelectMany(f => f.Sessions))
        {
            foreach (var repo in session.Repositories)
            {
                if (repo.WorktreeId is { } worktreeId)
                {
                    // When a repository appears in several sessions, the last one enumerated wins.
                    bySidecarId[worktreeId] = session;
                }

                if (!string.IsNullOrWhiteSpace(repo.SessionWorktreePath))
                {
                    // Normalized on both sides so trailing separators or similar spelling
                    // differences still match the worktree's own path below.
                    bySessionPath[WorkspacePathMatcher.Normalize(repo.SessionWorktreePath)] = session;
                }
            }
        }

        foreach (var worktree in AllRepositories.SelectMany(r => r.Worktrees))
        {
            // A worktree that matches neither map gets null, which detaches it from any session it
            // pointed at before.
            var owner = bySidecarId.GetValueOrDefault(worktree.Id)
                        ?? (string.IsNullOrEmpty(worktree.Path)
                            ? null
                            : bySessionPath.GetValueOrDefault(WorkspacePathMatcher.Normalize(worktree.Path)));
            // Assigned only on change, so rows don't raise a change notification for every
            // refresh.
            if (!ReferenceEquals(worktree.OwningFolderSession, owner))
            {
                worktree.OwningFolderSession = owner;
            }
        }
    }


    /// <summary>
    /// Ordinal, unlike the sidecar map above: the path must match the session's stored Path
    /// exactly.
    /// </summary>
    private FolderSessionNodeViewModel FindFolderSessionByPath(string path)
        => AllFolderSessions.FirstOrDefault(s => string.Equals(s.Path, path, StringComparison.Ordinal));


    private async Task RemoveFolderNodeAsync(FolderNodeViewModel node)
    {
        // Held across the removal and the follow-up sync so a concurrent refresh can't rebuild the
        // tree halfway through.
        await _refreshGate.WaitAsync();
        try
        {
            var existing = AllFolders.FirstOrDefault(f => f.Id == node.Id);
            if (existing != null)
            {
                // Copied with ToList because DropFolderSessionNode may remove sessions from this
                // collection while it is enumerated.
                foreach (var session in existing.Sessions.ToList())
                {
                    DropFolderSessionNode(existing, session);
                }

                AllFolders.Remove(existing);
            }

            // Runs even when the folder was already gone, so ownership, groups and selection still
            // settle to the current tree.
            MapNestedSessionRows();
            SyncRepositoryGroups();
            ReconcileCurrentSelection();
            // Both lists must be empty for the onboarding empty state; a lone folder counts as
            // content.
            HasNoRepositories = AllRepositories.Count == 0 && AllFolders.Count == 0;
            PushOnboardingRepositoryState();
        }
        finally
        {
            _refreshGate.Release();
        }
    }


    [RelayCommand]
    private void SelectFolderSession(FolderSessionNodeViewModel session)
    {
        if (session == null)
        {
            return;
        }

        SelectFolderSessionCore(session, null);
    }

    /// <summary>"N changes" opens that session's whole change set — every repository it assigned — not
    /// the one workspace row the click came from. No agent starts.</summary>
    [RelayCommand]
    private void ReviewFolderSessionChanges(FolderSessionNodeViewModel session)
    {
        if (session == null || AiPanel == null)
        {
            return;
        }

        // Session.Folder can be unset on a fresh node, so the folder is also looked up by
        // FolderId.
        var folder = session.Folder ?? AllFolders.FirstOrDefault(f => f.Id == session.FolderId);
        if (folder == null)
        {
            return;
        }

        // These states get no review; SelectFolderSessionCore routes them to the folder page or
        // the preparation view instead.
        if (session.IsPreparing || session.IsBeingRemoved || session.NeedsRecovery)
        {
            // Nothing worth reviewing (building, tearing down, or broken) — put the user somewhere
            // useful instead.
            SelectFolderSessionCore(session, null);
            return;
        }

        Inbox.ClearAgentSessionsForWorktree(session.Path);
        AcknowledgeAgentStatus(session);
        if (!ReferenceEquals(CurrentFolder, folder))
        {
            CurrentFolder = folder;
        }

        CurrentWorktree = null;
        Selection = null;
        AiPanel.ShowRepository(folder.CanonicalPath);
        HighlightWorkspace(session);
        ShowWorkspaceScreen();
        PersistLastRepositoryAsync(folder.Id);
        // Opened after the screen and folder are set, so the review attaches to the panel that now
        // shows this folder.
        EnsureFolderReview(session, null);
        AiPanel.ShowGit();
        _folderReview?.ShowReviewLanding();
    }

    /// <summary>Relaunch an idle agent from its dot's popover — the panel's exit card only covers a
    /// session you're standing in, and the sidebar is where you look when you return.</summary>
    [RelayCommand]
    private void RelaunchFolderSessionAgent(FolderSessionNodeViewModel session)
    {
        if (session == null)
        {
            return;
        }

        // Cleared first so ShowStoppedWithZensavexCard no longer diverts SelectFolderSessionCore to
        // the folder page.
        session.AgentStoppedWithZensavex = false;
        SelectFolderSessionCore(session, null);
    }

    /// <summary>Every click on a folder session's worktree child lands in the session screen — the
    /// same role a plain workspace's terminal plays. Opening warms that session's agent — the same
    /// deferred start a plain workspace gets.</summary>
    private void SelectFolderSessionCore(FolderSessionNodeViewModel session, Guid? focusRepositoryId = null)
    {
        if (session.ShowStoppedWithZensavexCard)
        {
            var folder = session.Folder ?? AllFolders.FirstOrDefault(f => f.Id == session.FolderId);
            if (folder != null)
            {
                // A stopped-with-zensavex card is the folder-level exit card, not a workspace the
                // user can enter. Showing an empty terminal makes selecting the card look like
                // selecting a plain workspace; keep the folder visible and leave the card in
                // control of resume or close.
                ShowFolderPage();
                SelectFolderCore(folder);
                ShowFolderPageFor(folder, session);
                UpdateSidebarHighlights();
                return;
            }
        }

        // False means the user landed on the folder page or a preparation view, where no agent
        // should start.
        if (!EnterFolderSession(session, focusRepositoryId))
        {
            return;
        }

        // Not awaited; the agent start is deferred to the panel.
        AiPanel.ShowFolderSessionAsync(session.Id, session.Path);
        if (_folderReview != null)
        {
            AiPanel.RevealGitTab();
        }
    }

    private bool EnterFolderSession(FolderSessionNodeViewModel session, Guid? focusRepositoryId = null)
    {
        var folder = session.Folder ?? AllFolders.FirstOrDefault(f => f.Id == session.FolderId);
        if (folder == null)
        {
            return false;
        }

        // A session marked preparing counts only when the panel still runs its build; a stale flag
        // falls through to the terminal check.
        var preparing = session is { IsPreparing: true, Id: var preparingSession }
            && AiPanel?.HasLivePreparation(preparingSession) == true;
        var landsInTerminal = !session.IsBeingRemoved
            && (session.CanLaunchAgent || session.State == FolderSessionState.Running);
        // Without a panel, or with a session that can neither prepare nor open a terminal, the
        // user gets the folder page with the session focused.
        if (AiPanel == null || !preparing && !landsInTerminal)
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
        if (!ReferenceEquals(CurrentFolder, folder))
        {
            CurrentFolder = folder;
        }

        CurrentWorktree = null;
        Selection = null;

        HighlightWorkspace(session);
        ShowWorkspaceScreen();
        PersistLastRepositoryAsync(folder.Id);

        if (preparing)
        {
            // Manual checkout still in flight — the terminal holds the build output until it
            // finishes, which starts the agent and opens the review.
            ClearFolderReview();
            AiPanel.ShowFolderPreparation(session.Id);
            return false;
        }

        EnsureFolderReview(session, focusRepositoryId);
        return true;
    }


    private void FocusFolderSession(FolderSessionNodeViewModel session)
    {
        if (session == null)
        {
            ShowUnknownFolderSessionAsync();
            return;
        }

        Inbox.ClearAgentSessionsForWorktree(session.Path);
        AcknowledgeAgentStatus(session);
        SelectFolderSessionCore(session, null);

        if (IsWorkspaceTabSelected)
        {
            AiPanel?.ShowAiTerminal();
        }
    }

    /// <summary>The folder session that owns a member row or path, when one can be named. False when the
    /// path has no home yet, so the caller falls back to the agent's own session. True whenever it found
    /// an answer, including a session root the sidebar doesn't show (owner is then null).</summary>
    private bool TryResolveFolderSessionOwner(string path, WorktreeNodeViewModel row, out FolderSessionNodeViewModel owner)
    {
        // The row's recorded owner wins; path lookups are only the fallback.
        owner = row?.OwningFolderSession;
        if (owner != null)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        if (ResolveStatusNodeByPath(path) is FolderSessionNodeViewModel exact)
        {
            // A bare workspace (a folder-member worktree) names no session; one under the panel's
            // live session root — a workspace opened off-tree — still belongs to it.
            owner = exact;
            return true;
        }

        // A path the panel places under a live session root resolves even when no sidebar row
        // matches; owner stays null when that root has no node.
        var root = AiPanel?.FolderSessionWorkspaceRootOf(path);
        if (root == null)
        {
            return false;
        }

        owner = FindFolderSessionByPath(root);
        return true;
    }

    /// <summary>Route any tap on one of a folder session's member rows — the child itself, or a dot
    /// reporting inside the workspace's own tree — into the session, where that row carries the worktree
    /// (its sidecar path) and the agent gets started. A session the sidebar doesn't show lands on the
    /// unknown folder session dialog.</summary>
    private bool RouteToOwningFolderSession(WorktreeNodeViewModel row)
    {
        // False leaves the tap to the caller's ordinary workspace handling.
        if (!TryResolveFolderSessionOwner(row.Path, row, out var owner))
        {
            return false;
        }

        if (owner != null)
        {
            SelectFolderSessionCore(owner, row.RepositoryId);
        }
        else
        {
            ShowUnknownFolderSessionAsync();
        }

        return true;
    }

    private Task ShowUnknownFolderSessionAsync()
        => ShowErrorDialogAsync(
            "Couldn't open the folder session",
            "This belongs to a folder session the sidebar doesn't show yet, so Zensavex won't start an agent in it. Open the session from its folder once it appears.");

    private string FolderNameOf(FolderSessionNodeViewModel session)
    {
        var folder = session.Folder ?? AllFolders.FirstOrDefault(f => f.Id == session.FolderId);
        return folder?.DisplayName ?? "its folder";
    }


    internal WorkspaceRowViewModel ResolveStatusNode(string sessionKey, string cwd)
    {
        if (!string.IsNullOrEmpty(sessionKey))
        {
            // A pinned key whose session has gone is dropped here so it falls through to the tab
            // and path lookups.
            if (_folderSessionBySessionKey.TryGetValue(sessionKey, out var memberFolderSessionId))
            {
                if (FindFolderSessionById(memberFolderSessionId) is { } folderSession)
                {
                    return folderSession;
                }

                _folderSessionBySessionKey.Remove(sessionKey);
            }

            var folderTabKey = TabKeyOfSession(sessionKey);
            if (folderTabKey != null && AiPanel?.DirectoryOfTab(folderTabKey) is { } folderWorkspacePath)
            {
                if (FindFolderSessionByPath(folderWorkspacePath) is { } sessionViaTab)
                {
                    // Pinned so later events for this key skip the tab and path search.
                    _folderSessionBySessionKey[sessionKey] = sessionViaTab.Id;
                    return sessionViaTab;
                }
            }
        }

        if (string.IsNullOrEmpty(cwd))
        {
            return null;
        }

        var row = ResolveStatusNodeByPath(cwd);
        // Only folder sessions are pinned; plain worktree rows keep resolving by path each time.
        if (row is FolderSessionNodeViewModel folderSessionRow && !string.IsNullOrEmpty(sessionKey))
        {
            _folderSessionBySessionKey[sessionKey] = folderSessionRow.Id;
        }

        return row;
    }

    /// <summary>Find the row an agent event's cwd lands in by matching the path against every
    /// known workspace at or under it; a member worktree resolves to its owning folder session.
    ///
    /// Exposed separately from ResolveStatusNode so a hook whose session key doesn't resolve still
    /// dots the row the agent is actually standing in.</summary>
    internal WorkspaceRowViewModel ResolveStatusNodeByPath(string path)
    {
        var workspaceNodes = AllRepositories
            .SelectMany(r => r.Worktrees)
            .Cast<WorkspaceRowViewModel>()
            .Concat(AllFolderSessions);

        var best = WorkspacePathMatcher.BestMatch(path, workspaceNodes, r => r.Path);
        // A member worktree reports on its owning session's row rather than its own.
        return best is WorktreeNodeViewModel { OwningFolderSession: { } owning }
            ? owning
            : best;
    }

    /// <summary>Forget every session key pinned to the given folder session; path matching stays the fallback.</summary>
    private void ForgetStickyFolderSessionKeys(Guid sessionId)
    {
        // Copied with ToList because entries are removed from the same dictionary inside the loop.
        foreach (var sessionKey in _folderSessionBySessionKey
                     .Where(kv => kv.Value == sessionId)
                     .Select(kv => kv.Key)
                     .ToList())
        {
            _folderSessionBySessionKey.Remove(sessionKey);
        }
    }

    /// <summary>A deleted session is gone, and its agent's tracked state goes with it: its tracker
    /// sessions, its inbox entries and its dot's status.</summary>
    private void ForgetDeletedFolderSessionAgentState(FolderSessionNodeViewModel session)
    {
        ForgetTrackerSessionsOf(session);
        Inbox.ClearAgentSessionsForWorktree(session.Path);
        // Tracker and inbox state are cleared regardless; the rail and dashboard rebuild only when
        // a dot actually changes.
        if (!session.HasAgentStatus)
        {
            return;
        }

        session.ClearAgentStatus();
        RebuildRailWorkspaces();
        Dashboard.NotifyAgentStatusChanged();
    }

    // ------------------------------------------------------------------ folder review

    /// <summary>The review under the folder screen, or null when nothing is open. The screen picks at most one.</summary>
    internal FolderSessionReviewViewModel CurrentFolderReview => _folderReview;


    /// <summary>One review may be open at a time; opening another retires the previous one.</summary>
    private void EnsureFolderReview(FolderSessionNodeViewModel session, Guid? focusRepositoryId)
    {
        if (AiPanel == null || _scopeFactory == null)
        {
            return;
        }

        // Reused only when both the Id and the node instance match; a rebuilt node for the same
        // session gets a fresh review.
        if (_folderReview is { } existing && existing.SessionId == session.Id && ReferenceEquals(existing.Session, session))
        {
            AiPanel.FolderReview = existing;
            if (focusRepositoryId is { } repositoryId)
            {
                existing.FocusRepository(repositoryId);
            }

            return;
        }

        // The previous review is fully unhooked before the new one is wired, so its events never
        // reach this view model again.
        ClearFolderReview();
        var review = new FolderSessionReviewViewModel(session, _scopeFactory, FindWorktreeById, ShowCoauthors);
        review.Loose.Toasts = Toasts;
        review.DetailCreated += OnFolderReviewDetailCreated;
        review.DiscardRequested += OnFolderReviewDiscardRequested;
        review.MergeRequested += OnFolderReviewMergeRequested;
        _folderReview = review;
        AiPanel.FolderReview = review;
        // Not awaited; the review loads in the background after it is already attached to the
        // panel.
        review.LoadAsync(focusRepositoryId);
    }

    /// <summary>Whether the review for this session is the panel's only content (no workspace selected
    /// beside it), and whether it is also on screen.</summary>
    private (bool Retired, bool OnScreen) FolderReviewHostedAlone(Guid sessionId)
    {
        var review = _folderReview;
        var hostedAlone = review != null
                          && review.SessionId == sessionId
                          && AiPanel != null
                          && ReferenceEquals(AiPanel.FolderReview, review)
                          && AiPanel.SelectedWorkspacePath == null;
        // On screen implies hosted alone: both flags are false for a review shown beside a
        // selected workspace.
        return (hostedAlone, hostedAlone && IsFolderReviewOnScreen);
    }

    private void ClearFolderReview()
    {
        var review = _folderReview;
        if (review == null)
        {
            return;
        }

        // Cleared before unhooking so IsFolderReviewOnScreen and handlers see no review while it
        // is being torn down.
        _folderReview = null;
        review.DetailCreated -= OnFolderReviewDetailCreated;
        review.DiscardRequested -= OnFolderReviewDiscardRequested;
        review.MergeRequested -= OnFolderReviewMergeRequested;
        foreach (var detail in review.CreatedDetails)
        {
            UnwireWorktreeDetail(detail);
        }

        review.Detach();
        // The panel is cleared only while it still holds this review, so a newer review assigned
        // there survives.
        if (AiPanel != null && ReferenceEquals(AiPanel.FolderReview, review))
        {
            AiPanel.FolderReview = null;
        }
    }

    private void OnFolderReviewDetailCreated(object sender, WorktreeDetailViewModel detail)
    {
        WireWorktreeDetail(detail, true);
        if (sender is not FolderSessionReviewViewModel review)
        {
            return;
        }

        // Captured as locals so the resolver keeps these values after the review or detail
        // changes.
        var sessionId = review.SessionId;
        var group = review.Groups
            .OfType<FolderReviewRepositoryGroupViewModel>()
            .FirstOrDefault(g => ReferenceEquals(g.Detail, detail));
        // Falls back to the node's display name when the detail belongs to no repository group.
        var relativePath = group?.RelativePath ?? detail.Node.DisplayName;
        var worktreeId = detail.Node.Id;
        var repositoryId = detail.Node.RepositoryId;
        detail.PullRequestBaseResolver = () => ResolveFolderPullRequestBaseAsync(sessionId, worktreeId, relativePath, repositoryId);
    }


    private WorktreeNodeViewModel FindWorktreeById(Guid worktreeId)
        => AllRepositories.SelectMany(r => r.Worktrees).FirstOrDefault(w => w.Id == worktreeId);

    private IEnumerable<WorktreeNodeViewModel> MemberNodesOf(FolderSessionNodeViewModel session)
        => AllRepositories.SelectMany(r => r.Worktrees).Where(w => ReferenceEquals(w.OwningFolderSession, session));

}
