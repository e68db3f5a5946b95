using System;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Agents;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

/// <summary>
/// ViewModel for the main application window. Orchestrates navigation, the
/// repository tree, worktree selection, agent launch, and AI review.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Integrates one repository into the checkout its branch came from, after the user confirms what the merge carries
    /// and what is still in flight there. The work runs against the source row, the one whose branch moves.
    /// </summary>
    private async Task MergeFolderRepositoryCoreAsync(
        FolderSessionNodeViewModel session, FolderReviewRepositoryGroupViewModel group, Guid worktreeId)
    {
        var rel = group.RelativePath;
        RepoGroupIntegrationFacts facts;
        try
        {
            facts = await ReadFolderRepositoryFactsAsync(session.Id, worktreeId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Checking a repository of folder session {SessionId} before merging it failed", session.Id);
            // The facts read is bounded by FolderRepositoryFactsTimeout, and its expiry arrives as
            // OperationCanceledException. That case gets a retry hint instead of the exception's
            // own text.
            await ShowErrorDialogAsync(
                $"Couldn't check {rel}",
                ex is OperationCanceledException
                    ? "Zensavex took too long to read where the repository stands. Try again."
                    : ex.Message);
            return;
        }

        // What can't merge at all comes first, and says what to do.
        if (facts.Block is { } block)
        {
            await ShowErrorDialogAsync($"Can't merge {rel}", block.Message);
            return;
        }

        // Both values must be present: the code below relies on SourceBranch with "!" and on
        // sourceRowId to pick the row the git operation runs on.
        if (string.IsNullOrEmpty(facts.SourceBranch) || facts.SourceCheckoutWorktreeId is not { } sourceRowId)
        {
            await ShowErrorDialogAsync($"Can't merge {rel}", "Zensavex couldn't tell which checkout and branch to merge into.");
            return;
        }

        // The commit message is only composed when there are uncommitted or untracked leftovers;
        // otherwise it stays empty.
        var message = facts.HasLeftovers ? await FolderSessionCommitMessageAsync(session, worktreeId) : string.Empty;
        // If no loaded row matches, the source agent flags below count as idle.
        var sourceNode = FindCheckoutNode(sourceRowId, facts.SourceCheckoutPath);
        var prompt = new FolderRepositoryMergePrompt(
            rel, facts.SourceBranch!, facts.SourceCheckoutPath, facts.SessionBranch, HarnessNameOf(session),
            facts.UncommittedFiles, facts.UntrackedFiles, message, facts.CommitsToMerge, facts.SourceCommitsNotInSession,
            facts.FastForward, facts.HistoryRewritten,
            session.IsAgentWorking, session.IsAgentWaiting, HasLiveTerminal(session.Path),
            sourceNode?.IsAgentWorking ?? false,
            sourceNode?.IsAgentWaiting ?? false,
            HasLiveTerminal(facts.SourceCheckoutPath));
        // This first check uses the agent and terminal state captured in the prompt, before the
        // user is asked anything.
        if (FolderRepositoryMergeFacts.Blocker(prompt) is { } promptBlocked)
        {
            await ShowErrorDialogAsync($"Can't merge {rel} now", promptBlocked);
            return;
        }

        bool confirmed;
        using (var scope = _scopeFactory.CreateScope())
        {
            var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
            // Without a confirm dialog service the merge never runs.
            if (confirm == null)
            {
                return;
            }

            confirmed = await confirm.ConfirmMergeFolderRepositoryAsync(prompt);
        }

        if (!confirmed)
        {
            return;
        }

        // What went stale while the dialog was being read: an agent resuming in the session or in the source checkout
        // is rewriting the very work this merges.
        var freshSource = FindCheckoutNode(sourceRowId, facts.SourceCheckoutPath);
        // The record copy keeps every confirmed field as shown in the dialog; only the agent and
        // terminal flags are read again.
        var staleBlock = FolderRepositoryMergeFacts.Blocker(prompt with
        {
            AgentWorking = session.IsAgentWorking,
            AgentWaiting = session.IsAgentWaiting,
            AgentTerminalOpen = HasLiveTerminal(session.Path),
            OriginalAgentWorking = freshSource?.IsAgentWorking ?? false,
            OriginalAgentWaiting = freshSource?.IsAgentWaiting ?? false,
            OriginalTerminalOpen = HasLiveTerminal(facts.SourceCheckoutPath)
        });
        if (staleBlock != null)
        {
            await ShowErrorDialogAsync($"Can't merge {rel} now", staleBlock);
            return;
        }

        // The request carries the session tip SHA read before the dialog, not one read now.
        var request = new RepoMergeRequest(
            session.Id, worktreeId, facts.SessionTipSha, facts.SourceBranch!, message, facts.HistoryRewritten);
        RepoMergeOutcome? outcome = null;
        try
        {
            // The git operation is tied to the source row, the checkout whose branch moves, not
            // the session row.
            await RunGitOperationAsync(sourceRowId, facts.SourceCheckoutPath, async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                outcome = await scope.ServiceProvider.GetRequiredService<IFolderSessionIntegrationService>()
                    .MergeIntoSourceAsync(request);
            },
                runningText: $"Merging {rel} into {facts.SourceBranch}…",
                successText: $"Merged {rel} into {facts.SourceBranch}.",
                commandName: "Merge",
                onFailed: ex => ShowErrorDialogAsync($"Couldn't merge {rel}", FolderMergeFailureText(ex)));
        }
        finally
        {
            // Inside the finally, so a cancellation or a failure still settles the merge; the open review of that
            // session reloads either way.
            await ReconcileFolderMergeAsync(session.Id, worktreeId);
            // Only a review open on this same session is reloaded.
            if (_folderReview is { } open && open.SessionId == session.Id)
            {
                await open.ReloadAfterIntegrationAsync(group);
            }
        }

        // The outcome stays null when the operation failed or was cancelled, so neither toast
        // shows then; any other result shows none either.
        if (outcome is { Result: RepoMergeResult.Merged })
        {
            Toasts.Show($"Merged {rel} into {facts.SourceBranch}");
        }
        else if (outcome is { Result: RepoMergeResult.AlreadyIntegrated })
        {
            Toasts.Show($"{rel} was already in {facts.SourceBranch}");
        }
    }

    /// <summary>
    /// A blocked group reports its block's own message instead of the exception text.
    /// </summary>
    private static string FolderMergeFailureText(Exception ex) =>
        ex is FolderSessionGroupBlockedException blocked ? blocked.Block.Message : ex.Message;

    private async Task<RepoGroupIntegrationFacts> ReadFolderRepositoryFactsAsync(Guid sessionId, Guid worktreeId)
    {
        // The timeout covers only the facts read. It stays alive until the awaited read ends,
        // because the using declaration lasts to the end of the method.
        using var timeout = new CancellationTokenSource(FolderRepositoryFactsTimeout);
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IFolderSessionIntegrationService>();
        return await service.GetFactsAsync(sessionId, worktreeId, timeout.Token);
    }

    private async Task<string> FolderSessionCommitMessageAsync(FolderSessionNodeViewModel session, Guid worktreeId)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var prefill = await worktreeService.GetPrPrefillAsync(worktreeId);
            // A blank prefill title, or any failure reading it, falls through to the generic
            // message.
            if (!string.IsNullOrWhiteSpace(prefill.Title))
            {
                return prefill.Title.Trim();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Composing the commit message of folder session {SessionId} failed", session.Id);
        }

        return $"Changes from folder session {session.DisplayName}";
    }

    /// <summary>
    /// The loaded worktree row the merge acts on: the checkout the integration addresses, or - if the rows reloaded under
    /// it - whichever row settles exactly that path.
    /// </summary>
    private WorktreeNodeViewModel? FindCheckoutNode(Guid worktreeId, string? path)
    {
        // The row id wins; the path is only a fallback when the rows were reloaded and the id no
        // longer resolves. The first worktree with the same normalized path is returned.
        if (FindWorktreeById(worktreeId) is { } byRow)
        {
            return byRow;
        }

        // A blank path can't match a row.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var normalized = WorkspacePathMatcher.Normalize(path);
        return AllRepositories.SelectMany(r => r.Worktrees)
            .FirstOrDefault(w => !string.IsNullOrEmpty(w.Path) &&
                                 WorkspacePathMatcher.Normalize(w.Path).Equals(normalized, WorkspacePathMatcher.PathComparison));
    }

    /// <summary>
    /// Settles a merge that ended without persisting, and is safe to call when none is open (a refused start, a
    /// conflict, a cancellation, a failure before resolution).
    /// </summary>
    private async Task ReconcileFolderMergeAsync(Guid sessionId, Guid worktreeId)
    {
        if (_scopeFactory == null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFolderSessionIntegrationService>();
            await service.ReconcileMergeAsync(sessionId, worktreeId);
        }
        catch (Exception ex)
        {
            // Failures are logged, not thrown: this runs inside the merge's finally, where a throw
            // would replace the merge's own exception.
            _logger?.LogDebug(ex, "Settling a merge of folder session {SessionId} failed", sessionId);
        }
    }

    /// <summary>
    /// Where a folder session's pull request goes: the branch its work came from when the remote has it, or the
    /// repository's default branch otherwise. The note says when the two differ.
    /// </summary>
    internal async Task<PullRequestBaseChoice?> ResolveFolderPullRequestBaseAsync(
        Guid sessionId, Guid worktreeId, string relativePath, Guid repositoryId)
    {
        var nodeDefault = AllRepositories.FirstOrDefault(r => r.Id == repositoryId)?.DefaultBranch;
        RepoGroupIntegrationFacts facts;
        try
        {
            facts = await ReadFolderRepositoryFactsAsync(sessionId, worktreeId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Reading where a pull request of folder session {SessionId} goes failed", sessionId);
            // If the facts can't be read, the pull request still targets the loaded default branch
            // and the note asks for a check. Without a known default there is no choice at all.
            return string.IsNullOrEmpty(nodeDefault)
                ? null
                : new PullRequestBaseChoice(nodeDefault!,
                    $"Zensavex couldn't check which branch {relativePath}'s pull request should go into; it targets {nodeDefault}. Check the base.");
        }

        var sourceBranch = facts.RecordedSourceBranch;
        // SourceBranchOnRemote is three-valued; only a confirmed true targets the recorded source
        // branch.
        if (facts.SourceBranchOnRemote == true && !string.IsNullOrEmpty(sourceBranch))
        {
            return new PullRequestBaseChoice(sourceBranch!, null);
        }

        if (string.IsNullOrEmpty(nodeDefault))
        {
            return null;
        }

        // The note appears only when the source branch is known to be missing from the remote and
        // differs from the default. For example, source "feature/x" missing and default "main"
        // gives main with a note. An unknown remote state (null) targets the default silently.
        var note = facts.SourceBranchOnRemote == false
                   && !string.IsNullOrEmpty(sourceBranch)
                   && !string.Equals(sourceBranch, nodeDefault, StringComparison.Ordinal)
            ? $"{relativePath}'s branch {sourceBranch} isn't on the remote; the PR targets {nodeDefault}."
            : null;
        return new PullRequestBaseChoice(nodeDefault!, note);
    }

    /// <summary>
    /// Records one folder session repository's pull request and refreshes the rows that show it.
    /// </summary>
    private async Task RecordFolderSessionPullRequestAsync(WorktreeDetailViewModel detail, string url)
    {
        // Recording needs the session, its member row and a non-blank branch; without any of them
        // nothing is recorded.
        var session = this.FindFolderSessionById(detail.FolderSessionId);
        var member = session?.Members.FirstOrDefault(m => m.WorktreeId == detail.WorktreeId);
        var branch = member?.Branch;
        if (session is null || member is null || string.IsNullOrWhiteSpace(branch))
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFolderSessionIntegrationService>();
            // When recording fails, the failure is only logged and nothing is refreshed.
            await service.RecordPullRequestAsync(session.Id, member.WorktreeId, url, default);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Recording the folder session's pull request failed");
            return;
        }

        // The refresh rebuilds the session nodes, so the member is looked up again from the
        // reloaded tree; the result is null if it is gone.
        await RefreshAsync();
        var reloaded = AllFolders.SelectMany(f => f.Sessions).FirstOrDefault(s => s.Id == session.Id);
        var refreshed = reloaded?.Members.FirstOrDefault(m => m.WorktreeId == member.WorktreeId);

        Dispatcher.UIThread.Post(() =>
        {
            detail.SyncPullRequestsTo(refreshed);
            detail.GenuinelyConflicts = member.GenuinelyConflicts;
            detail.UnreadableRef = member.HasUnreadableIntegrationRef;
            detail.NoSourceBranch = member.HasNoSourceBranch;
            var card = FindWorktreeById(detail.WorktreeId);
            card?.SyncPullRequestsTo(refreshed);
            card?.NotifyTabsChanged();
            this.FolderMembersChanged?.Invoke(session.Id);
        });
    }

    /// <summary>
    /// Refuses deleting a worktree a folder session holds or works on.
    /// </summary>
    private async Task<bool> RefuseFolderSessionMemberDeleteAsync(WorktreeNodeViewModel node)
    {
        // A true result means the delete is refused and the caller must stop. The owner may be
        // null, which gives the generic message.
        if (!TryResolveFolderSessionOwner(node.Path, node, out var owner))
        {
            return false;
        }

        await ShowErrorDialogAsync(
            "This workspace is part of a folder session",
            owner != null
                ? $"It belongs to the folder session {owner.DisplayName} in {FolderNameOf(owner)}. Discard that session to remove it."
                : "It belongs to a folder session. Discard that session to remove it.");
        return true;
    }

    /// <summary>
    /// Refuses deleting a repository a folder session, a preparing one in a folder around it, or an open session
    /// workspace still uses.
    /// </summary>
    private async Task<bool> RefuseRepositoryUsedByFolderSessionAsync(RepositoryNodeViewModel node)
    {
        // Preparing sessions of any folder whose root holds this repository also block, because
        // the repository is the same as or under that folder's path.
        var inRootsOfFolders = AllFolders
            .Where(f => IsSameOrUnderPath(node.CanonicalPath, f.CanonicalPath))
            .SelectMany(f => f.Sessions)
            .Where(s => s.IsPreparing);
        // Distinct keeps a session from being named twice when it matches more than one rule, such
        // as using the repository and owning one of its worktrees.
        var blocking = AllFolderSessions
            .Where(s => s.Repositories.Any(r => r.RepositoryId == node.Id))
            .Concat(node.Worktrees.Select(w => w.OwningFolderSession).OfType<FolderSessionNodeViewModel>())
            .Concat(inRootsOfFolders)
            .Distinct()
            .ToList();
        // An open session workspace is only checked when no session blocks. With nothing to name,
        // the message falls to the zero case.
        bool worktreeOpen = blocking.Count == 0
            && node.Worktrees.Any(w => AiPanel?.FolderSessionWorkspaceRootOf(w.Path) != null);
        if (blocking.Count == 0 && !worktreeOpen)
        {
            return false;
        }

        var names = blocking.Select(s => $"{s.DisplayName} in {FolderNameOf(s)}").ToList();
        string reason = names.Count switch
        {
            0 => $"A folder session works on {node.DisplayName}. Discard that session first.",
            1 => $"{node.DisplayName} is used by the folder session {names[0]}. Discard that session first.",
            _ => $"{node.DisplayName} is used by {names.Count} folder sessions: {string.Join(", ", names)}. Discard those sessions first."
        };

        await ShowErrorDialogAsync("This repository is used by a folder session", reason);
        return true;
    }

    /// <summary>
    /// Whether one path is or is inside another, case-insensitively except on Linux.
    /// </summary>
    private static bool IsSameOrUnderPath(string path, string root)
    {
        // A blank path or root is never treated as contained.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        // Paths compare exactly on Linux and case-insensitively elsewhere.
        var comparison = OperatingSystem.IsLinux()
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        // Trailing separators are trimmed first so "/a/repo/" and "/a/repo" compare equal.
        var normalized = Path.TrimEndingDirectorySeparator(path);
        var normalizedRoot = Path.TrimEndingDirectorySeparator(root);
        // Appending the separator keeps a sibling that only shares a prefix from matching:
        // "/a/repo2" is not under "/a/repo", while "/a/repo/x" and "/a/repo" itself both are.
        return normalized.Equals(normalizedRoot, comparison) ||
               normalized.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, comparison);
    }

    private void OnFolderSessionLaunchRefused(object? sender, FolderSessionLaunchRefusal refusal)
    {
        // The event handler can't await, so the dialog task is kept in FolderRefusalDialogTask.
        FolderRefusalDialogTask = HandleFolderSessionLaunchRefusedAsync(refusal);
        this.NoteFirstLaunchRefusal(refusal);
    }

    /// <summary>
    /// Shows why a launch was refused, first bringing up the folder page of the session when the workspace tab is
    /// selected.
    /// </summary>
    private async Task HandleFolderSessionLaunchRefusedAsync(FolderSessionLaunchRefusal refusal)
    {
        try
        {
            // The folder page of the session is brought up only when the workspace tab is showing;
            // otherwise only the dialog appears.
            if (IsWorkspaceTabSelected)
            {
                var session = FindFolderSessionById(refusal.SessionId);
                if (session != null)
                {
                    var folder = session.Folder ?? AllFolders.FirstOrDefault(f => f.Id == session.FolderId);
                    if (folder != null)
                    {
                        ShowFolderPage();
                        SelectFolderCore(folder);
                        ShowFolderPageFor(folder, session);
                        UpdateSidebarHighlights();
                    }
                }
            }

            await ShowErrorDialogAsync("Couldn't start the session's agent", refusal.Message);
            // A refused launch can leave rows the signal missed; one refresh settles them.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // Errors are logged rather than thrown, since nothing awaits this task from the event.
            _logger?.LogWarning(ex, "Reporting a refused launch of folder session {SessionId} failed", refusal.SessionId);
        }
    }

    private void WireFolderSessionPanel()
    {
        WireGettingStartedChecklist();
        if (AiPanel is null)
        {
            return;
        }

        // The resolver yields null for a path that no folder session holds.
        AiPanel.FolderSessionIdResolver = path => FindFolderSessionByPath(path)?.Id;
        AiPanel.FolderSessionLaunchRefused += OnFolderSessionLaunchRefused;
        AiPanel.PrimaryTabAdded += OnFirstLaunchPrimaryTabAdded;
    }

    /// <summary>
    /// Creates a session in the chosen folder and the mode the page's toggle is on.
    /// </summary>
    [RelayCommand]
    private async Task CreateFolderSessionAsync(FolderNodeViewModel folder)
    {
        // The page's toggle decides between an isolated session and a linked one.
        if (IsolatedFolderSessions)
        {
            await CreateFolderSessionAndFocusAsync(folder);
        }
        else
        {
            await CreateFolderLinkSessionAndFocusAsync(folder);
        }
    }

    /// <summary>
    /// Creates a folder session, opens its agent when one was launched, and focuses the folder page. A cancelled
    /// dialog silently does nothing. The onboarding's guided launch reuses this so both share one codepath.
    /// </summary>
    internal async Task<FolderSessionLaunchOutcome?> CreateFolderSessionAndFocusAsync(
        FolderNodeViewModel? folder, string? seedPrompt = null, OnboardingCreateMode? onboarding = null)
    {
        // With no folder given, the current one is used; with none, or no AI panel, nothing is
        // created.
        folder ??= CurrentFolder;
        if (folder is null || AiPanel is null)
        {
            return null;
        }

        // Captured so the guide can arm "type the next step, then press Enter" — but only when the agent was launched
        // with NO prompt; any visible prompt means the typed command must not land in it.
        CreateWorkspaceDialogResult? choices = null;
        var outcome = await AiPanel.CreateFolderSessionAsync(
            FolderSessionLaunchTarget.For(folder), seedPrompt, c => choices = c, onboarding);
        if (outcome is null)
        {
            return null;
        }

        // The refresh runs before the lookups so the new session is found. If the folder vanished,
        // the old node is used.
        await RefreshAsync();
        var refreshed = AllFolders.FirstOrDefault(f => f.Id == folder.Id) ?? folder;
        switch (outcome.Kind)
        {
            case FolderSessionLaunchOutcomeKind.Created:
                if (outcome.AgentLaunched)
                {
                    var session = FindFolderSessionById(outcome.SessionId);
                    if (session != null)
                    {
                        SelectFolderSessionCore(session);
                        // The type-and-enter guide is armed only outside onboarding-driven
                        // creation and only for an agent launched with no prompt.
                        if (onboarding is null && OnboardingViewModel.IsPromptlessAgentLaunch(choices))
                        {
                            Onboarding.ArmTypeAndEnter(session.Path);
                        }
                    }
                }

                break;
            case FolderSessionLaunchOutcomeKind.Cancelled:
                // After a cancel, the folder is selected only when the workspace tab shows neither
                // a terminal nor a folder preparation, so neither is replaced.
                if (IsWorkspaceTabSelected && AiPanel.CurrentTerminalDirectory is null
                    && AiPanel.FolderPreparation is null)
                {
                    SelectFolder(refreshed);
                }
                Toasts.Show("Session cancelled");
                break;
            case FolderSessionLaunchOutcomeKind.Failed:
                // A failure always returns to the folder before the dialog explains what happened.
                SelectFolder(refreshed);
                await ShowErrorDialogAsync(
                    "Couldn't create the folder session",
                    (outcome.Message ?? "Something went wrong.")
                    + (outcome.LeftNeedsRecovery
                        ? " Zensavex kept what it created so nothing is lost; open the folder to recover or discard it."
                        : string.Empty));
                break;
        }

        return outcome;
    }

    [RelayCommand]
    private async Task OpenFolderInFinderAsync(FolderNodeViewModel? node)
    {
        if (_filesystemOpener is null || string.IsNullOrEmpty(node?.CanonicalPath))
        {
            return;
        }

        try
        {
            await _filesystemOpener.OpenFolderAsync(node!.CanonicalPath!);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to open the file manager at folder {FolderId}", node.Id);
            StatusMessage = $"Failed to open file manager: {ex.Message}";
            Toasts.Show($"Couldn't open the folder: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task OpenFolderInTerminalAsync(FolderNodeViewModel? node)
    {
        if (_terminalLauncher is null || string.IsNullOrEmpty(node?.CanonicalPath))
        {
            return;
        }

        try
        {
            await _terminalLauncher.LaunchAsync(node!.CanonicalPath!);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to open a terminal at folder {FolderId}", node.Id);
            StatusMessage = $"Failed to open terminal: {ex.Message}";
            Toasts.Show($"Couldn't open a terminal: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task OpenFolderInEditorAsync(FolderNodeViewModel? node)
    {
        if (_externalEditorLauncher is null || string.IsNullOrEmpty(node?.CanonicalPath))
        {
            return;
        }

        try
        {
            await _externalEditorLauncher.LaunchAsync(node!.CanonicalPath!);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to open the external editor at folder {FolderId}", node.Id);
            StatusMessage = $"Failed to open external editor: {ex.Message}";
            Toasts.Show($"Couldn't open the editor: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task RemoveFolderAsync(FolderNodeViewModel? folder)
    {
        if (folder is null || _scopeFactory == null)
        {
            return;
        }

        // A folder that still has sessions can't be removed; the message depends on the isolated
        // or linked mode.
        if (folder.HasSessions)
        {
            var (title, message) = FolderStillHasSessions(folder, IsolatedFolderSessions);
            await ShowErrorDialogAsync(title, message);
            return;
        }

        using (var scope = _scopeFactory.CreateScope())
        {
            var confirmDialog = scope.ServiceProvider.GetService<IConfirmDialogService>();
            // Without a confirm dialog service the folder is kept.
            if (confirmDialog == null)
            {
                return;
            }

            if (!await confirmDialog.ConfirmRemoveFolderAsync(folder.DisplayName, folder.CanonicalPath))
            {
                return;
            }
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFolderService>();
            await service.RemoveFolderAsync(folder.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Removing folder {FolderId} failed", folder.Id);
            await ShowErrorDialogAsync("Couldn't remove the folder", ex.Message);
            return;
        }

        // Removing a folder does not remove its repositories - those are shared across folders.
        var pageWasShown = IsFolderPageSelected && FolderPage.Node == folder;
        await RemoveFolderNodeAsync(folder);
        if (pageWasShown)
        {
            SelectedActivityTab = ActivityTab.Inbox;
        }

        Toasts.Show($"Folder removed: {folder.DisplayName}");
    }

    /// <summary>
    /// Adds a picked local path after classifying it. A git repository added this way becomes a loose repository;
    /// a folder inside an existing loose repository is added under that repository; a plain folder becomes a folder,
    /// and one already added is opened.
    /// </summary>
    internal async Task AddLocalPathAsync(string picked)
    {
        if (_scopeFactory == null)
        {
            return;
        }

        FolderRootClassification verdict;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetService<IFolderService>();
            if (service is null)
            {
                // Without a folder service the path is added as a plain repository, unclassified.
                await AddLocalRepositoryByPathAsync(picked);
                return;
            }

            verdict = await service.ClassifyAsync(picked);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Classifying a picked folder failed");
            await ShowErrorDialogAsync("Couldn't add the folder", ex.Message);
            return;
        }

        switch (verdict.Kind)
        {
            case FolderRootKind.Clean:
            // A worktree of a loose repository is added through the repository path, like a clean
            // repository.
            case FolderRootKind.WorktreeOfLooseRepository:
                await AddLocalRepositoryByPathAsync(picked);
                break;
            case FolderRootKind.Plain:
                await AddFolderAsync(verdict!.CanonicalPath!, serverBacked: false);
                break;
            case FolderRootKind.AlreadyFolder:
                await OpenAddedFolderAsync(verdict!.ExistingFolderId);
                break;
            case FolderRootKind.InsideLooseRepository:
                await AddInsideRepositoryAsync(verdict);
                break;
            default:
                // Rejected: the message says what to do.
                await ShowErrorDialogAsync(
                    "Couldn't add the folder",
                    verdict.Message
                    ?? FolderRejectedException.MessageFor(verdict.Rejection ?? FolderRejection.NotADirectory));
                break;
        }
    }
}
