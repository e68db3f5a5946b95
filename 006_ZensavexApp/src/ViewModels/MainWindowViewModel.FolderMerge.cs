using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Reads how much one folder session has changed, and how much each of its
    /// repositories has changed, and shows the counts.
    /// <para>
    /// Each count lands on the node it describes, under the ticket taken
    /// before the read started, so a count that went out before the node was
    /// read again does not overwrite a newer one.
    /// </para>
    /// </summary>
    private async Task ReadFolderSessionCountAsync(FolderSessionNodeViewModel session)
    {
        // The session's ticket is taken before any await so a later read of the same node
        // supersedes this one; a result applied under an older ticket is expected to be ignored by
        // the node.
        var sessionTicket = session.BeginReviewRead();
        // The member nodes' tickets are taken before the read starts.
        var members = this.MemberNodesOf(session)
            .ToDictionary(n => n.Id, n => (Node: n, Ticket: n.BeginReviewRead()));
        // Every failure, including a missing review service, leaves the counts as they were; the
        // count is cosmetic, so a failure is logged at debug level only.
        try
        {
            using var scope = this._scopeFactory.CreateScope();
            var review = scope.ServiceProvider.GetService<IFolderSessionReviewService>();
            // With no review service registered there is nothing to read, and the tickets taken
            // above simply go unused.
            if (review is null)
            {
                return;
            }
            var counts = await review.GetChangeCountAsync(session.Id);
            // One timestamp is shared by the session and all its members, so the counts of a
            // single read carry the same time.
            var at = DateTime.UtcNow;
            session.ApplyCompositeReview(counts.Total, sessionTicket, at);
            foreach (var repository in counts.Repositories)
            {
                // A repository with no checkout id, no review, or whose checkout is not a current
                // member node is skipped; members with no matching row keep their previous counts.
                if (repository?.WorktreeId is Guid rowId
                    && repository.Review is { } changes
                    && members.TryGetValue(rowId, out var member))
                {
                    member.Node.ApplyReview(changes, member.Ticket, at);
                }
            }
        }
        catch (Exception ex)
        {
            this._logger?.LogDebug(ex, "Refreshing the change count of folder session {SessionId} failed", session.Id);
        }
    }

    /// <summary>
    /// The harness's display name for a prompt, or a generic name when the
    /// session's harness is not a known one.
    /// </summary>
    private static string HarnessNameOf(FolderSessionNodeViewModel session)
    {
        // Only these three harness kinds have a display name fit for a prompt; any other kind,
        // including null, reads as "The agent".
        if (session.HarnessKind is not ("claude" or "codex" or "opencode"))
        {
            return "The agent";
        }
        return session.HarnessDisplayName;
    }

    /// <summary>
    /// The display name of each repository a session works on, in the order the
    /// folder lists them, falling back to the last segment of the repository's
    /// path when its repository isn't loaded.
    /// </summary>
    private IReadOnlyList<string> FolderSessionRepositoryNames(FolderSessionNodeViewModel session)
    {
        return session.Repositories
            .Select(r =>
            {
                Guid? repoId = r.RepositoryId;
                // The repository's loaded display name is preferred; a missing id or a repository
                // not in the tree falls back to the path's leaf. Two repositories with the same
                // name appear once, because the list is made distinct by ordinal comparison.
                return (repoId.HasValue
                    ? this.AllRepositories.FirstOrDefault(n => n.Id == repoId!.Value)?.DisplayName
                    : null)
                    ?? LeafOf(r.SourceRelativePath);
            })
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The final path segment of a path relative to the repository root, for a
    /// confirmation that has no loaded repository name to show. Splitting on
    /// both separators keeps a path written on one platform readable on every
    /// platform.
    /// </summary>
    private static string LeafOf(string relativePath)
    {
        // Trailing separators are stripped first so "libs/core/" yields "core" rather than an
        // empty string. A path made only of separators yields an empty string.
        var trimmed = relativePath.TrimEnd('/', '\\');
        var separatorIndex = trimmed.LastIndexOfAny(['/', '\\']);
        // With no separator the whole trimmed path is the leaf, so "core" stays "core".
        return separatorIndex < 0 ? trimmed : trimmed[(separatorIndex + 1)..];
    }

    /// <summary>
    /// Reloads the tree after a discard and says what remains: a toast when
    /// everything went, a dialog when something is left behind that Zensavex could
    /// not delete.
    /// </summary>
    private async Task AfterFolderSessionDiscardedAsync(FolderSessionNodeViewModel session, FolderSessionDiscardResult result)
    {
        // The tree is reloaded first; a failed reload is only logged.
        await this.RefreshAfterFolderSessionChangeAsync(session.Id);
        try
        {
            // Completed means nothing lingers; only then is the short toast enough.
            if (result.Completed)
            {
                Toasts.Show("Session discarded: " + session.DisplayName);
                return;
            }
            // What lingers on disk is retried the next time Zensavex starts, and
            // until then the session is gone from the tree.
            await this.ShowFolderSessionLeftBehindDialogAsync(session, result);
        }
        catch (Exception ex)
        {
            // The session is gone from the database either way; a notice that
            // failed to show must not read as a failed discard.
            this._logger?.LogWarning(ex, "Folder session {SessionId} was discarded, but its left-behind notice failed", session.Id);
        }
    }

    /// <summary>
    /// Rebuilds the sidebar tree after a folder session changed, treating any
    /// failure as a log line rather than a user-visible error.
    /// </summary>
    /// <remarks>
    /// Every caller has already committed its change, so a reload that fails
    /// must not invert that outcome.
    /// </remarks>
    private async Task RefreshAfterFolderSessionChangeAsync(Guid sessionId)
    {
        try
        {
            await this.RefreshAsync();
        }
        catch (Exception refreshEx)
        {
            this._logger?.LogWarning(refreshEx, "Refreshing after a change to folder session {SessionId} failed", sessionId);
        }
    }

    /// <summary>
    /// Tells the user how many items of a discarded session could not be
    /// deleted, and offers to reveal the first of them in the file manager.
    /// </summary>
    private async Task ShowFolderSessionLeftBehindDialogAsync(FolderSessionNodeViewModel session, FolderSessionDiscardResult result)
    {
        if (this._dialogService is null)
        {
            return;
        }
        // The count drives the singular or plural wording, for example 1 gives "1 item" and 3
        // gives "3 items".
        var leftBehindCount = result.PathsLeftBehind.Count;
        var message = (leftBehindCount == 1 ? "1 item" : $"{leftBehindCount} items")
            + " in the session's folder couldn't be deleted. Zensavex tries again the next time it starts.";
        if (!string.IsNullOrWhiteSpace(result.Detail))
        {
            message = message + " " + result.Detail;
        }
        // The first left-behind path is shown and revealed; with none listed, the session's own
        // folder stands in.
        var shown = result.PathsLeftBehind.FirstOrDefault() ?? session.Path;
        // The dialog result says whether the user asked to reveal the item; a dismissal, or no
        // opener to reveal with, ends here.
        if (!await this._dialogService.ShowDialogAsync<bool>(new WorktreeRemoveFailedDialogViewModel(session.DisplayName, message, shown))
            || this._filesystemOpener is null)
        {
            return;
        }
        try
        {
            // A left-behind file cannot be opened as a folder, so its parent directory is opened
            // instead; a path with no parent is passed as is.
            var folderToOpen = Directory.Exists(shown)
                ? shown
                : Path.GetDirectoryName(shown) ?? shown;
            await this._filesystemOpener.OpenFolderAsync(folderToOpen);
        }
        catch (Exception ex)
        {
            this._logger?.LogWarning(ex, "Revealing what folder session {SessionId} left behind failed", session.Id);
            // A failed reveal is shown as a toast, because the user explicitly asked for it.
            Toasts.Show("Couldn't open the folder: " + ex.Message);
        }
    }

    /// <summary>
    /// Starts merging a review repository group's checkout into its source
    /// branch, for the session the raising review shows.
    /// </summary>
    private void OnFolderReviewMergeRequested(object? sender, FolderReviewRepositoryGroupViewModel group)
    {
        // The review knows its session, so an action merges that session's
        // repositories rather than whichever review happens to be open. The
        // fallback covers a session that is no longer in the tree.
        if (sender is not FolderSessionReviewViewModel review)
        {
            return;
        }
        // The sidebar node is preferred because it carries the live agent and terminal state that
        // the merge checks rely on.
        var session = this.FindFolderSessionById(review.SessionId) ?? review.Session;
        // The task is kept on the property so callers can observe or await the merge in progress.
        this.FolderRepositoryMerge = this.MergeFolderRepositoryAsync(session, group);
    }

    /// <summary>
    /// Merges one repository of a folder session into its source branch,
    /// marking the open review of that session as merging meanwhile.
    /// </summary>
    internal async Task MergeFolderRepositoryAsync(
        FolderSessionNodeViewModel session, FolderReviewRepositoryGroupViewModel group)
    {
        // A group with no checkout id has nothing that can be merged.
        if (this._scopeFactory is null || group.WorktreeId is not { } worktreeId)
        {
            return;
        }

        // The open review, when it shows this session; no review otherwise.
        var review = this._folderReview is { } shown && shown.SessionId == session.Id ? shown : null;

        // One merge per review at a time.
        if (review is { IsMerging: true })
        {
            return;
        }

        // The raise is before the try on purpose: a setter that could throw
        // must not leave IsMerging set.
        if (review is not null)
        {
            review.IsMerging = true;
        }

        try
        {
            // Failures in the core are logged here; the core has already shown its own dialogs for
            // the failures the user needs to see.
            await this.MergeFolderRepositoryCoreAsync(session, group, worktreeId);
        }
        catch (Exception ex)
        {
            this._logger?.LogWarning(ex, "Merging a repository of folder session {SessionId} failed", session.Id);
        }
        finally
        {
            if (review is not null)
            {
                // Cleared in finally so the review never stays stuck in the merging state,
                // whatever happened above.
                review.IsMerging = false;
            }
        }
    }

    private async Task MergeFolderRepositoryCoreAsync(
        FolderSessionNodeViewModel session, FolderReviewRepositoryGroupViewModel group, Guid worktreeId)
    {
        var rel = group.RelativePath;

        // The read is bounded: past the deadline, what is shown is "Zensavex took
        // too long", not a verdict on the repository.
        RepoGroupIntegrationFacts facts;
        try
        {
            // A timeout surfaces here as OperationCanceledException and is reported as a slow read
            // rather than as a fault in the repository.
            facts = await this.ReadFolderRepositoryFactsAsync(session.Id, worktreeId);
        }
        catch (Exception ex)
        {
            this._logger?.LogWarning(ex, "Checking a repository of folder session {SessionId} before merging it failed", session.Id);
            await this.ShowErrorDialogAsync("Couldn't check " + rel,
                ex is OperationCanceledException
                    ? "Zensavex took too long to read where the repository stands. Try again."
                    : ex.Message);
            return;
        }
        // A block from the service wins over every other check, and its message is shown verbatim.
        if (facts.Block is { } block)
        {
            await this.ShowErrorDialogAsync("Can't merge " + rel, block.Message);
            return;
        }

        var sourceBranch = facts.SourceBranch;
        // Both a branch and a checkout to merge into are required; a merge missing either cannot
        // be aimed anywhere.
        if (string.IsNullOrEmpty(sourceBranch) || facts.SourceCheckoutWorktreeId is not { } sourceRowId)
        {
            await this.ShowErrorDialogAsync("Can't merge " + rel, "Zensavex couldn't tell which checkout and branch to merge into.");
            return;
        }

        // Uncommitted leftovers are committed first, and need a message.
        var message = facts.HasLeftovers
            ? await this.FolderSessionCommitMessageAsync(session, worktreeId)
            : string.Empty;

        // The source checkout's node may be missing; it then counts as having no agent working or
        // waiting.
        var sourceWorktree = this.FindCheckoutNode(sourceRowId, facts.SourceCheckoutPath);
        var prompt = new FolderRepositoryMergePrompt(
            rel, sourceBranch, facts.SourceCheckoutPath, facts.SessionBranch, HarnessNameOf(session),
            facts.UncommittedFiles, facts.UntrackedFiles, message, facts.CommitsToMerge,
            facts.SourceCommitsNotInSession, facts.FastForward, facts.HistoryRewritten,
            session.IsAgentWorking, session.IsAgentWaiting, this.HasLiveTerminal(session.Path),
            sourceWorktree?.IsAgentWorking ?? false, sourceWorktree?.IsAgentWaiting ?? false,
            this.HasLiveTerminal(facts.SourceCheckoutPath));

        // A state that cannot be acted on is not asked about: the prompt would
        // offer a merge that then cannot run.
        var state = FolderRepositoryMergeFacts.Blocker(prompt);
        if (state is not null)
        {
            await this.ShowErrorDialogAsync("Can't merge " + rel + " now", state);
            return;
        }

        // The scope only lives for the confirm dialog; a missing dialog service counts as the user
        // declining.
        using (var scope = this._scopeFactory.CreateScope())
        {
            var dialogService = scope.ServiceProvider.GetService<IConfirmDialogService>();
            if (dialogService is null || !await dialogService.ConfirmMergeFolderRepositoryAsync(prompt))
            {
                return;
            }
        }

        // A dialog stays on screen while the user's own tools keep working:
        // the agent can start a turn and the user can open a terminal before
        // Merge is pressed. Re-derive what was shown and refuse what has since
        // become active.
        var sourceWorktreeAfter = this.FindCheckoutNode(sourceRowId, facts.SourceCheckoutPath);
        // Only the live activity fields are re-read; the git facts stay as they were when the
        // prompt was shown.
        var blockerAfter = FolderRepositoryMergeFacts.Blocker(prompt with
        {
            AgentWorking = session.IsAgentWorking,
            AgentWaiting = session.IsAgentWaiting,
            AgentTerminalOpen = this.HasLiveTerminal(session.Path),
            OriginalAgentWorking = sourceWorktreeAfter?.IsAgentWorking ?? false,
            OriginalAgentWaiting = sourceWorktreeAfter?.IsAgentWaiting ?? false,
            OriginalTerminalOpen = this.HasLiveTerminal(facts.SourceCheckoutPath),
        });
        if (blockerAfter is not null)
        {
            await this.ShowErrorDialogAsync("Can't merge " + rel + " now", blockerAfter);
            return;
        }
        // The session tip read before the prompt is passed along so the merge applies to the
        // commits the user actually confirmed.
        var request = new RepoMergeRequest(session.Id, worktreeId, facts.SessionTipSha,
            sourceBranch, message, facts.HistoryRewritten);
        RepoMergeOutcome? outcome = null;
        try
        {
            // The merge runs under the source checkout's git-operation wrapper, which reports
            // progress, success and failure, and passes failures to onFailure.
            await this.RunGitOperationAsync(sourceRowId, facts.SourceCheckoutPath, async () =>
            {
                using var scope = this._scopeFactory!.CreateScope();
                outcome = await scope.ServiceProvider.GetRequiredService<IFolderSessionIntegrationService>()
                    .MergeIntoSourceAsync(request);
            },
            progressMessage: "Merging " + rel + " into " + sourceBranch + "…",
            doneMessage: "Merged " + rel + " into " + sourceBranch + ".",
            operationNoun: "Merge",
            onFailure: ex => this.ShowErrorDialogAsync("Couldn't merge " + rel, FolderMergeFailureText(ex)));
        }
        finally
        {
            // Settles whatever the merge left of its session's integration
            // columns. Best effort, and never the reason a completed merge is
            // reported as a failure.
            await this.ReconcileFolderMergeAsync(session.Id, worktreeId);

            // After the reconcile, so the review reloads what it settled.
            if (this._folderReview is { } shown && shown.SessionId == session.Id)
            {
                await shown.ReloadAfterIntegrationAsync(group);
            }
        }

        // The outcome stays null when the merge threw, so neither toast is shown. Results other
        // than these two add no toast of their own.
        if (outcome is { Result: RepoMergeResult.Merged })
        {
            Toasts.Show("Merged " + rel + " into " + sourceBranch);
        }
        else if (outcome is { Result: RepoMergeResult.NoPendingMerge })
        {
            Toasts.Show(rel + " was already in " + sourceBranch);
        }
    }

    /// <summary>
    /// The message shown for a failed merge: a blocked group's own message,
    /// otherwise the exception's.
    /// </summary>
    private static string FolderMergeFailureText(Exception ex)
    {
        // A blocked group carries a message written for the user, so it is preferred over the
        // exception's text.
        return ex is FolderSessionGroupBlockedException blocked
            ? blocked.Block.Message
            : ex.Message;
    }

    /// <summary>
    /// Reads what merging one of the session's repositories would do, bounded
    /// by <see cref="FolderRepositoryFactsTimeout"/>.
    /// </summary>
    private async Task<RepoGroupIntegrationFacts> ReadFolderRepositoryFactsAsync(Guid sessionId, Guid worktreeId)
    {
        // The timeout source and the scope are disposed once the read completes or throws.
        using var timeout = new CancellationTokenSource(FolderRepositoryFactsTimeout);
        using var scope = this._scopeFactory!.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IFolderSessionIntegrationService>()
            .GetFactsAsync(sessionId, worktreeId, timeout.Token);
    }

    /// <summary>
    /// The message leftover changes are committed under: the proposed pull
    /// request title when there is one, otherwise a message naming the session.
    /// </summary>
    private async Task<string> FolderSessionCommitMessageAsync(
        FolderSessionNodeViewModel session, Guid worktreeId)
    {
        // Any failure to read the prefill falls back to the generic message; a commit message is
        // always returned.
        try
        {
            using var scope = this._scopeFactory!.CreateScope();
            var prefill = await scope.ServiceProvider.GetRequiredService<IWorktreeService>()
                .GetPrPrefillAsync(worktreeId, null);
            if (!string.IsNullOrWhiteSpace(prefill.Title))
            {
                // The title is trimmed so surrounding whitespace from the prefill does not end up
                // in the commit.
                return prefill.Title.Trim();
            }
        }
        catch (Exception ex)
        {
            this._logger?.LogDebug(ex, "Composing the commit message of folder session {SessionId} failed", session.Id);
        }
        return "Changes from folder session " + session.DisplayName;
    }

    /// <summary>
    /// The sidebar row for a checkout: by id when it is loaded, otherwise the
    /// row whose path matches the given one.
    /// </summary>
    private WorktreeNodeViewModel? FindCheckoutNode(Guid worktreeId, string path)
    {
        var byId = this.FindWorktreeById(worktreeId);
        if (byId is not null)
        {
            return byId;
        }
        // With no usable path the node cannot be matched by path, so there is no match at all.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        // Both paths are normalized and compared with the matcher's own comparison, so separator
        // and case differences do not hide a match.
        var normalized = WorkspacePathMatcher.Normalize(path);
        return this.AllRepositories
            .SelectMany(r => r.Worktrees)
            .FirstOrDefault(w => !string.IsNullOrEmpty(w.Path)
                && WorkspacePathMatcher.Normalize(w.Path).Equals(normalized, WorkspacePathMatcher.PathComparison));
    }


    /// <summary>
    /// Resolves the branch a pull request of a session's repository is opened
    /// against. The checkout's recorded source branch wins when the remote
    /// carries it; otherwise, and when the facts cannot be read, the
    /// repository's default branch is used, with a note saying why.
    /// </summary>
    internal async Task<PullRequestBaseChoice?> ResolveFolderPullRequestBaseAsync(
        Guid sessionId, Guid worktreeId, string relativePath, Guid repositoryId)
    {
        // The default branch is the fallback base whenever the recorded branch cannot be used.
        var defaultBranch = this.AllRepositories.FirstOrDefault(r => r.Id == repositoryId)?.DefaultBranch;
        RepoGroupIntegrationFacts facts;
        try
        {
            facts = await this.ReadFolderRepositoryFactsAsync(sessionId, worktreeId);
        }
        catch (Exception ex)
        {
            this._logger?.LogWarning(ex, "Reading where a pull request of folder session {SessionId} goes failed", sessionId);
            // When the facts cannot be read the default branch is still offered, with a note
            // asking the user to check it; with no default there is no choice.
            if (!string.IsNullOrEmpty(defaultBranch))
            {
                return new PullRequestBaseChoice(defaultBranch,
                    $"Zensavex couldn't check which branch {relativePath}'s pull request should go into; it targets {defaultBranch}. Check the base.");
            }
            return null;
        }
        var recorded = facts.RecordedSourceBranch;
        var branchOnRemote = facts.SourceBranchOnRemote;
        // Only a recorded branch that is confirmed on the remote is used; an unknown (null) answer
        // falls through to the default.
        if (branchOnRemote is true && !string.IsNullOrEmpty(recorded))
        {
            return new PullRequestBaseChoice(recorded, null);
        }
        if (string.IsNullOrEmpty(defaultBranch))
        {
            return null;
        }
        // A note is given only when the recorded branch is known to be missing from the remote and
        // differs from the default; otherwise the default is used silently.
        var reasons = branchOnRemote is false
            && !string.IsNullOrEmpty(recorded)
            && !string.Equals(recorded, defaultBranch, StringComparison.Ordinal)
            ? $"{relativePath}'s branch {recorded} isn't on the remote; the PR targets {defaultBranch}."
            : null;
        return new PullRequestBaseChoice(defaultBranch, reasons);
    }

    /// <summary>
    /// Refuses deleting a workspace that belongs to a folder session, saying
    /// which session it belongs to when that is known.
    /// </summary>
    private async Task<bool> RefuseFolderSessionMemberDeleteAsync(WorktreeNodeViewModel node)
    {
        // The owner may be known to be a folder session even when the session itself is not
        // loaded; the message then names no session.
        if (this.TryResolveFolderSessionOwner(node.Path, node, out var session))
        {
            await this.ShowErrorDialogAsync(
                "This workspace is part of a folder session",
                session is not null
                    ? $"It belongs to the folder session {session.DisplayName} in {FolderNameOf(session)}. Discard that session to remove it."
                    : "It belongs to a folder session. Discard that session to remove it.");
            return true;
        }
        return false;
    }


    /// <summary>
    /// Reports when the session's panel refused a launch.
    /// </summary>
    private void OnFolderSessionLaunchRefused(object? sender, FolderSessionLaunchRefusal refusal)
    {
        // Fire and forget: the handler catches and logs all of its own failures.
        this.HandleFolderSessionLaunchRefusedAsync(refusal);
    }


    /// <remarks>
    /// Resolves the path the panel hands over to the session that owns it, and
    /// reports launches the panel refused.
    /// </remarks>
    private void WireFolderSessionPanel()
    {
        if (this.AiPanel is null)
        {
            return;
        }
        // The resolver gives null for a path that no session owns.
        this.AiPanel.FolderSessionIdResolver = path => this.FindFolderSessionByPath(path)?.Id;
        this.AiPanel.FolderSessionLaunchRefused += this.OnFolderSessionLaunchRefused;
    }
}
