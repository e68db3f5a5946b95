using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Graph;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Zensavex.App.ViewModels;

/// <summary>ViewModel for the worktree detail page with commit form, staging, and per-file diff.</summary>
public partial class WorktreeDetailViewModel : ViewModelBase
{
    /// <summary>
    /// Loads the diff of one file of the currently selected commit and renders it in the bottom pane.
    /// </summary>
    private async Task LoadCommitFileDiffAsync(PrChangedFileViewModel file)
    {
        CommitListItemViewModel? commit = SelectedHistoryItem;
        if (commit is null) return;

        IsLoadingDiff = true;

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            // A file-history commit carries its own paths: diff those, and label the diff
            // with the path the file had at that commit.
            IReadOnlyList<string> diffPaths = commit.FileScope?.DiffPaths ?? [file.FilePath];
            string diffPath = commit.FileScope?.PathAtCommit ?? file.FilePath;
            string diff = await worktreeService.GetCommitFileDiffAsync(Node.Id, commit.Sha, diffPaths);

            // Guard against a stale result: if the user selected another commit or file while
            // this diff was loading, drop this response so it neither paints the wrong content
            // nor clobbers the diff the user is now viewing with the current selection.
            if (!ReferenceEquals(SelectedCommitFile, file)) return;

            _commitDiffLines.Clear();
            // CRLF is folded to LF before splitting, so "a\r\nb" gives the lines "a" and "b" with
            // no stray '\r'. A trailing newline yields a final empty line.
            foreach (string line in diff.Replace("\r\n", "\n").Split('\n'))
            {
                _commitDiffLines.Add(new DiffLineViewModel(line, DiffLineViewModel.Classify(line)));
            }

            CommitDiffDocument = WithExpansion(DiffParser.Parse(diffPath, diff),
                new DiffContentSource(commit.Sha, diffPath, WhitespaceMode.None));
            OnPropertyChanged(nameof(EffectiveDiffLines));
        }
        catch
        {
            // A failure clears the pane rather than leaving the previous file's diff on screen.
            _commitDiffLines.Clear();
            CommitDiffDocument = null;
            OnPropertyChanged(nameof(EffectiveDiffLines));
        }
        finally
        {
            IsLoadingDiff = false;
        }
    }

    /// <summary>
    /// Refreshes the Review tab: a non-primary workspace's change set since it branched
    /// from its base branch. A failure is surfaced through <see cref="ReviewError"/>.
    /// </summary>
    [RelayCommand]
    private Task LoadReviewAsync() => LoadReviewCoreAsync(silent: false);

    private async Task LoadReviewCoreAsync(bool silent)
    {
        // The primary workspace has no base branch to review against, so the load is a no-op
        // there.
        if (Node.IsPrimary) return;
        if (!silent) IsLoadingReview = true;
        // Set before the await so a Changes refresh firing while this is in flight queues
        // rather than overlapping; the finally block drains the queued one.
        _reviewLoadInFlight = true;
        ReviewError = null;
        // Each call takes a fresh ticket. Only the call still holding the latest ticket at 110
        // applies its result, so an older fetch that finishes late can't overwrite a newer one.
        // The finally block still runs for the stale call.
        int ticket = ++_reviewLoadSequence;
        // Opaque ticket minted before the fetch: if another writer bumps the node's version
        // while this fetch is in flight, the stale snapshot is discarded rather than
        // published over the newer cached review.
        long nodeTicket = Node.BeginReviewRead();

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            WorkspaceReview review = await worktreeService.GetWorkspaceReviewAsync(Node.Id);

            // A newer review refresh may have landed while this fetch was in flight.
            if (ticket != _reviewLoadSequence) return;

            // With no merge base, the per-file diffs compare against HEAD. That matches the
            // header's "uncommitted changes only" wording built for the same case.
            _reviewDiffBase = review.MergeBaseSha ?? "HEAD";
            ReviewBaseRef = review.BaseRef;
            MergeReviewFiles(review.Files);

            string header = BuildReviewHeader(review);

            // Publish last, once the UI state is final, so the node-level cache and its
            // ReviewChanged signal always reflect a fully-applied review.
            ReviewHeaderText = header;
            Node.ApplyReview(review, nodeTicket, UtcNow());
        }
        catch (Exception ex)
        {
            // The message is set even when a newer load has superseded this one.
            ReviewError = ex.Message;
        }
        finally
        {
            if (!silent) IsLoadingReview = false;
            _reviewLoadInFlight = false;
            DrainPendingReviewRefresh();
        }
    }

    /// <summary>
    /// Updates <see cref="ReviewFiles"/> by reordering and updating existing item objects rather
    /// than clearing and repopulating. This preserves identity so that SelectedReviewFile
    /// remains stable when the selected file's data is unchanged.
    /// </summary>
    private void MergeReviewFiles(IReadOnlyList<WorkspaceReviewFile> files)
    {
        string? previousPath = SelectedReviewFile?.FilePath;
        bool previousPathMatchesNewData = false;

        var existingByPath = new Dictionary<string, ReviewFileRowViewModel>(StringComparer.Ordinal);
        foreach (ReviewFileRowViewModel item in ReviewFiles)
            existingByPath[item.FilePath] = item;

        var newItems = new List<ReviewFileRowViewModel>(files.Count);

        foreach (WorkspaceReviewFile file in files)
        {
            // An existing row is reused only when its item equals the new entry. A changed entry
            // gets a new row object, so any selection bound to the old row no longer matches by
            // reference.
            if (existingByPath.TryGetValue(file.FilePath, out ReviewFileRowViewModel? existing)
                && existing.Item == file)
            {
                newItems.Add(existing);
                if (string.Equals(file.FilePath, previousPath, StringComparison.Ordinal))
                    previousPathMatchesNewData = true;
            }
            else
            {
                newItems.Add(new ReviewFileRowViewModel(file));
            }
        }

        // Remove items that are gone
        var newSet = new HashSet<ReviewFileRowViewModel>(newItems);
        // Removal walks backwards so removing index i does not shift the indices still to be
        // visited.
        for (int i = ReviewFiles.Count - 1; i >= 0; i--)
        {
            if (!newSet.Contains(ReviewFiles[i]))
                ReviewFiles.RemoveAt(i);
        }

        // Reorder/add to match the new sequence
        for (int i = 0; i < newItems.Count; i++)
        {
            ReviewFileRowViewModel item = newItems[i];
            // After the removal pass every row left in ReviewFiles is also in newItems. This pass
            // only inserts new rows or moves kept ones. Example: [A,B,C] to [C,A,D] moves C to 0,
            // skips A, and inserts D at 2.
            if (i < ReviewFiles.Count && ReferenceEquals(ReviewFiles[i], item))
                continue;

            int currentIndex = ReviewFiles.IndexOf(item);
            if (currentIndex < 0)
                ReviewFiles.Insert(i, item);
            else
                ReviewFiles.Move(currentIndex, i);
        }

        OnPropertyChanged(nameof(HasNoReviewFiles));

        // Restore or adjust selection
        if (previousPath is null) return;

        // The row object stayed the same, so the selection binding will not fire again. The diff
        // is reloaded here because the file's content may still have changed.
        if (previousPathMatchesNewData)
        {
            // The selected row was kept as is — refresh its diff.
            ReviewFileRowViewModel? selected = SelectedReviewFile;
            if (selected is not null)
                _ = LoadReviewFileDiffAsync(selected);
        }
        else
        {
            // The selected row was replaced; select the row for the same path, if any.
            SelectedReviewFile = ReviewFiles.FirstOrDefault(r =>
                string.Equals(r.FilePath, previousPath, StringComparison.Ordinal));
        }
    }

    private static string BuildReviewHeader(WorkspaceReview review)
    {
        // Singular form only for exactly one file. Zero gives "0 files".
        string files = review.Files.Count == 1 ? "1 file" : review.Files.Count + " files";
        if (review.MergeBaseSha is null)
        {
            return $"Base branch '{review.BaseRef}' not found. Showing uncommitted changes only ({files})";
        }

        string commits = review.Commits.Count == 1 ? "1 commit" : review.Commits.Count + " commits";
        return $"All changes vs {review.BaseRef}: {commits}, {files}";
    }

    /// <summary>Loads the review diff of a single file.</summary>
    private async Task LoadReviewFileDiffAsync(ReviewFileRowViewModel file)
    {
        WhitespaceMode whitespace = IgnoreWhitespace
            ? WhitespaceMode.IgnoreAllSpace
            : WhitespaceMode.None;
        // The whitespace mode is part of the key, so toggling IgnoreWhitespace counts as a new
        // view rather than a refresh.
        var key = new ReviewDiffViewKey(file, _reviewDiffBase, whitespace);
        // A key match with an existing document is a refresh: fetch silently and only
        // apply when the diff actually changed.
        bool isRefresh = _lastReviewDiffKey == key && ReviewDiffDocument is not null;
        if (!isRefresh) IsLoadingDiff = true;

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            string diff = file.IsUntracked
                ? await worktreeService.GetUntrackedFileDiffAsync(Node.Id, file.FilePath)
                : await worktreeService.GetWorkspaceReviewFileDiffAsync(Node.Id, _reviewDiffBase, file.FilePath, whitespace);

            // Guard against a stale result the same way the per-commit diff path does.
            if (!ReferenceEquals(SelectedReviewFile, file)) return;

            _lastReviewDiffKey = key;

            // An unchanged refresh keeps the current document and lines. This avoids resetting
            // scroll and expansion state on every Changes-driven refresh.
            if (isRefresh && string.Equals(_lastReviewDiffText, diff, StringComparison.Ordinal)) return;
            _lastReviewDiffText = diff;

            _reviewDiffLines.Clear();
            foreach (string line in diff.Replace("\r\n", "\n").Split('\n'))
            {
                _reviewDiffLines.Add(new DiffLineViewModel(line, DiffLineViewModel.Classify(line)));
            }

            ReviewDiffDocument = WithExpansion(DiffParser.Parse(file.FilePath, diff),
                new DiffContentSource("WORKTREE", file.FilePath, whitespace));
            OnPropertyChanged(nameof(EffectiveDiffLines));
        }
        catch
        {
            _reviewDiffLines.Clear();
            ReviewDiffDocument = null;
            // The key and text are reset so the next load of this file is treated as a first load,
            // not a silent refresh.
            _lastReviewDiffKey = null;
            _lastReviewDiffText = null;
            OnPropertyChanged(nameof(EffectiveDiffLines));
        }
        finally
        {
            IsLoadingDiff = false;
        }
    }

    /// <summary>Rebuilds <see cref="FilteredStatusRows"/> from <see cref="StatusRows"/> using the current filter text.</summary>
    private void RebuildFilteredRows()
    {
        // A filter that is null, empty or only spaces shows every row.
        string? filter = FileFilter?.Trim();
        IEnumerable<FileStatusRowViewModel> source = StatusRows;

        if (!string.IsNullOrEmpty(filter))
        {
            source = StatusRows.Where(r => r.DisplayPath.Contains(filter, StringComparison.OrdinalIgnoreCase));
        }

        // The rows are patched in place rather than rebuilt, so row objects and their selection
        // survive filtering.
        var desired = source.ToList();
        var desiredSet = new HashSet<FileStatusRowViewModel>(desired);

        // Backwards removal keeps the indices still to be visited valid.
        for (int i = FilteredStatusRows.Count - 1; i >= 0; i--)
        {
            if (!desiredSet.Contains(FilteredStatusRows[i]))
            {
                FilteredStatusRows.RemoveAt(i);
            }
        }

        for (int i = 0; i < desired.Count; i++)
        {
            FileStatusRowViewModel item = desired[i];
            if (i < FilteredStatusRows.Count && ReferenceEquals(FilteredStatusRows[i], item))
                continue;

            int currentIndex = FilteredStatusRows.IndexOf(item);
            if (currentIndex < 0)
            {
                FilteredStatusRows.Insert(i, item);
            }
            else
            {
                FilteredStatusRows.Move(currentIndex, i);
            }
        }

        OnPropertyChanged(nameof(AllStagingState));
        OnPropertyChanged(nameof(EffectiveAllStagingState));
        OnPropertyChanged(nameof(HasVisibleStatusRows));
    }

    private static string BuildCommitMessage(CreatePrRequest request)
    {
        // A whitespace-only body is dropped, so the message is just the title with no trailing
        // blank lines.
        if (string.IsNullOrWhiteSpace(request.Body))
        {
            return request.Title;
        }

        return request.Title + "\n\n" + request.Body;
    }

    /// <summary>
    /// The text the commit panel submits: the Summary line, then a blank line and the
    /// Description when present, with co-author trailers appended as a final block
    /// when the co-author toggle is on and the list is non-empty.
    /// Trailers are appended at submit time only — the message boxes keep showing plain text.
    /// </summary>
    private string EffectiveCommitMessage
    {
        get
        {
            string summary = (CommitSummary ?? string.Empty).Trim();
            string description = (CommitDescription ?? string.Empty).Trim();
            // Example: summary "Fix" with an empty description gives "Fix". With description
            // "Body" it gives "Fix\n\nBody".
            string visible = description.Length == 0 ? summary : summary + "\n\n" + description;
            // Trailers are added only when the toggle is on and at least one co-author exists,
            // separated from the text by one blank line.
            if (!CoauthorsEnabled || Coauthors.Count == 0)
            {
                return visible;
            }

            // One trailer per line, in list order.
            string trailers = string.Join("\n", Coauthors.Select(c => c.Trailer));
            return visible + "\n\n" + trailers;
        }
    }

    /// <summary>
    /// Raised when state affecting network actions changes, so every dependent button re-evaluates
    /// together.
    /// </summary>
    private void NotifyNetworkCanExecuteChanged()
    {
        PushCommand.NotifyCanExecuteChanged();
        PublishCommand.NotifyCanExecuteChanged();
        PullCommand.NotifyCanExecuteChanged();
        SyncCommand.NotifyCanExecuteChanged();
        FetchCommandCommand.NotifyCanExecuteChanged();
        ForcePushCommand.NotifyCanExecuteChanged();
        CommitCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanForcePush));
    }

    /// <summary>Loads first-parent commit history (or a flat file-scoped list when file history mode is active).</summary>
    /// <param name="append">When true, extends HistoryRows rather than replacing it.</param>
    private async Task LoadHistoryAsync(bool append = false)
    {
        // Same stale-result scheme as the review load. Each check against the counter drops
        // results from superseded loads.
        int ticket = Interlocked.Increment(ref _historyLoadSequence);
        IsLoadingHistory = true;
        HistoryError = null;

        if (!append)
        {
            // A non-append load clears the selection first. The selectedSha captured below is
            // therefore only non-null for append loads, which try to keep the selection on the
            // same commit.
            SelectedHistoryItem = null;
            SelectedGraphIndex = -1;
            _historyOffset = 0;
            _graphLimit = HistoryPageSize;
            CanLoadMoreHistory = false;
        }

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();

            if (HasHistoryFileScope)
            {
                // File-history mode: flat log for a single file — no graph
                string? selectedSha = SelectedHistoryItem?.Sha;
                IReadOnlyList<FileHistoryEntry> entries = await worktreeService.GetFileHistoryAsync(
                    Node.Id, HistoryFileScope!, _fileHistoryLimit, CancellationToken.None);

                if (ticket != Volatile.Read(ref _historyLoadSequence)) return;

                HistoryRows.Clear();
                GraphRows.Clear();
                foreach (FileHistoryEntry entry in entries)
                {
                    HistoryRows.Add(new CommitListItemViewModel(
                        entry.Sha, entry.ShortSha, entry.Subject, entry.At, entry.Author)
                    {
                        FileScope = entry
                    });
                }

                RebuildFilteredHistoryRows();
                // A full page means more entries may exist. Example: a limit of 50 returning 50
                // entries enables "load more", while 37 does not.
                CanLoadMoreHistory = entries.Count >= _fileHistoryLimit;

                if (selectedSha is not null)
                {
                    SelectedHistoryItem = HistoryRows.FirstOrDefault(r => r.Sha == selectedSha);
                }
            }
            else if (IsGraphModeActive)
            {
                // Index and SHA are read before GraphRows is cleared, then matched back by SHA
                // after the rebuild. SelectedGraphIndex is -1 if the commit is no longer listed.
                string? selectedSha = SelectedGraphIndex >= 0 && SelectedGraphIndex < GraphRows.Count
                    ? GraphRows[SelectedGraphIndex].Sha
                    : null;

                IReadOnlyList<CommitGraphRow> rows = await worktreeService.GetGraphAsync(
                    Node.Id, _graphLimit, CancellationToken.None);

                if (ticket != Volatile.Read(ref _historyLoadSequence)) return;

                GraphRows.Clear();
                HistoryRows.Clear();
                FilteredHistoryRows.Clear();

                foreach (CommitGraphRow row in rows)
                {
                    GraphRows.Add(new CommitGraphRowViewModel(row));
                }

                // Equality with the limit is the "page was full" signal here too. The graph is
                // fully reloaded with the larger limit rather than appended.
                CanLoadMoreHistory = rows.Count == _graphLimit;

                if (selectedSha is not null)
                {
                    int newIndex = -1;
                    for (int i = 0; i < GraphRows.Count; i++)
                    {
                        if (GraphRows[i].Sha == selectedSha) { newIndex = i; break; }
                    }

                    SelectedGraphIndex = newIndex;
                }
            }
            else
            {
                // First-parent (linear log) mode — one pass, no client-side graph layout
                IReadOnlyList<ReflogEntry> page = await worktreeService.ListCommitsAsync(
                    Node.Id, null, HistoryPageSize, CancellationToken.None);

                if (ticket != Volatile.Read(ref _historyLoadSequence)) return;

                if (!append)
                {
                    HistoryRows.Clear();
                    GraphRows.Clear();
                }

                foreach (ReflogEntry entry in page)
                {
                    HistoryRows.Add(new CommitListItemViewModel(
                        entry.Sha, entry.ShortSha, entry.Subject, entry.At, entry.Author));
                }

                RebuildFilteredHistoryRows();
                // In linear mode "load more" is never offered, so one page is all this mode shows.
                _historyOffset += page.Count;
                CanLoadMoreHistory = false;
            }
        }
        catch (Exception ex)
        {
            if (ticket == Volatile.Read(ref _historyLoadSequence))
                HistoryError = ex.Message;
        }
        finally
        {
            // Only the latest load clears the flag. Otherwise a superseded load finishing early
            // would hide the spinner of the one still running.
            if (ticket == Volatile.Read(ref _historyLoadSequence))
                IsLoadingHistory = false;
        }

        // Signature glyphs arrive in a second phase rather than gating the log paint,
        // joined back onto the loaded rows by full SHA, fire-and-forget.
        _ = LoadSignatureStatusesAsync();
    }

    /// <summary>
    /// Colors the verification glyphs of the already-loaded history and graph rows by
    /// joining a signature status batch back onto them by full SHA. A failure leaves
    /// the glyphs gray.
    /// </summary>
    internal async Task LoadSignatureStatusesAsync()
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            IReadOnlyList<CommitSignatureStatus> statuses =
                await worktreeService.GetSignatureStatusesAsync(Node.Id, HistoryPageSize);
            // An empty batch leaves every glyph as it was.
            if (statuses.Count == 0) return;

            // Duplicate SHAs in the batch are tolerated; the first status for a SHA wins. The keys
            // are compared ordinally, like full SHAs.
            var statusBySha = statuses
                .GroupBy(s => s.Sha)
                .ToDictionary(g => (string)g.Key, g => g.First().Status, StringComparer.Ordinal);
            foreach (CommitListItemViewModel row in HistoryRows)
            {
                if (statusBySha.TryGetValue(row.Sha, out char status))
                {
                    row.ApplySignatureStatus(status);
                }
            }

            foreach (CommitGraphRowViewModel row in GraphRows)
            {
                if (statusBySha.TryGetValue(row.Commit.Sha, out char status))
                {
                    row.Commit.ApplySignatureStatus(status);
                }
            }
        }
        catch
        {
            // Soft-fail: the glyphs stay gray rather than surfacing an error over a
            // slightly incomplete history.
        }
    }

    [RelayCommand]
    private Task LoadMoreHistoryAsync()
    {
        // Each "load more" widens the limit by one page. The whole file log or graph is then
        // refetched with the larger limit, while linear mode keeps its limit.
        if (HasHistoryFileScope)
            _fileHistoryLimit += HistoryPageSize;
        else if (IsGraphModeActive)
            _graphLimit += HistoryPageSize;

        return LoadHistoryAsync(append: true);
    }

    /// <summary>Rebuilds FilteredHistoryRows from HistoryRows applying the current filter text.</summary>
    private void RebuildFilteredHistoryRows()
    {
        // History filtering rebuilds the list from scratch, unlike status filtering, so row
        // identity in FilteredHistoryRows is not preserved.
        FilteredHistoryRows.Clear();
        string? filter = HistoryFilter?.Trim();
        IEnumerable<CommitListItemViewModel> source = HistoryRows;
        if (!string.IsNullOrEmpty(filter))
        {
            // Matches subject, short or full SHA, or author, case-insensitively.
            source = HistoryRows.Where(c => MatchesHistoryFilter(c, filter));
        }

        foreach (var item in source)
            FilteredHistoryRows.Add(item);
    }

    private static bool MatchesHistoryFilter(CommitListItemViewModel c, string filter) =>
        c.Subject.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || c.ShortSha.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || c.Sha.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || c.Author.Contains(filter, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Undo the last commit — only outside file history mode, with the selection sitting on
    /// the newest loaded commit; the service re-validates the repository state.
    /// </summary>
    public bool CanUndoLastCommit =>
        !HasHistoryFileScope
        && !IsUndoingLastCommit
        && SelectedHistoryItem is not null
        && HistoryRows.Count > 0
        && SelectedHistoryItem.Sha == HistoryRows[0].Sha;

    [RelayCommand(CanExecute = nameof(CanUndoLastCommit))]
    private async Task UndoLastCommitAsync()
    {
        // The head row is captured before any await so the dialog and toast name the commit that
        // was selected at start.
        CommitListItemViewModel? head = SelectedHistoryItem;
        if (head is null)
        {
            return;
        }

        IsUndoingLastCommit = true;
        UndoCommitError = null;
        string? undoneMessage = null;

        try
        {
            bool wasPushed;
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                // The pushed state is checked before confirming so the dialog can warn when the
                // commit is already on the remote.
                wasPushed = await worktreeService.IsHeadOnRemoteAsync(Node.Id);
            }

            using (IServiceScope confirmScope = _scopeFactory.CreateScope())
            {
                var confirmDialog = confirmScope.ServiceProvider.GetRequiredService<IConfirmDialogService>();
                if (!await confirmDialog.ConfirmUndoLastCommitAsync(head.Subject, head.ShortSha, wasPushed))
                {
                    return;
                }
            }

            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                // Read before the undo, while the commit still exists. A null result only means
                // there is nothing to restore.
                undoneMessage = await ReadLastCommitMessageOrNullAsync(worktreeService);
                await worktreeService.UndoLastCommitAsync(Node.Id);
            }

            // Summary and description are captured and written back, so leaving amend mode keeps
            // whatever text the boxes held.
            if (IsAmending)
            {
                string? summary = CommitSummary;
                string? description = CommitDescription;
                IsAmending = false;
                CommitSummary = summary;
                CommitDescription = description;
            }

            // The undone message is restored only into empty boxes, so text the user already typed
            // is never overwritten.
            if (string.IsNullOrWhiteSpace(CommitSummary) && string.IsNullOrWhiteSpace(CommitDescription))
            {
                ApplyCommitMessage(undoneMessage);
            }

            // Reload rather than pruning HistoryRows by hand.
            await LoadHistoryAsync(append: false);
            SwitchToChangesTab();
            Toasts?.Show($"Undid {head.ShortSha} — its changes are staged");
        }
        catch (Exception ex)
        {
            UndoCommitError = ex.Message;
        }
        finally
        {
            IsUndoingLastCommit = false;
        }
    }

    /// <summary>
    /// Captured before the undo runs, so the undone commit's message can be restored
    /// into an empty message box.
    /// </summary>
    private async Task<string?> ReadLastCommitMessageOrNullAsync(IWorktreeService svc)
    {
        try
        {
            return await svc.GetLastCommitMessageAsync(Node.Id);
        }
        catch
        {
            return null; // best-effort: never block the undo over a restore nicety
        }
    }

    /// <summary>
    /// Loads the stash list for the current repository — stashes are shared repository-wide,
    /// so the list is keyed by repository rather than worktree. A failure is surfaced
    /// through <see cref="StashError"/> and never blocks normal staging/commit.
    /// </summary>
    private async Task LoadStashesAsync()
    {
        IsLoadingStash = true;
        StashError = null;

        try
        {
            IReadOnlyList<StashEntry> entries;
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                var stashService = scope.ServiceProvider.GetRequiredService<IStashService>();
                entries = await stashService.ListAsync(Node.RepositoryId);

                // Keep the same selected row across a post-pop/post-drop reload when it
                // still exists; otherwise select the newest.
                string? previousRef = SelectedStashItem?.Ref;
                // Rows are rebuilt from scratch, so selection is restored by ref rather than by
                // object.
                StashRows.Clear();
                foreach (StashEntry entry in entries)
                {
                    StashRows.Add(new StashItemViewModel(entry));
                }

                // Falls back to the newest stash when the previous ref is gone. Selection is null
                // when the list is empty.
                SelectedStashItem = previousRef is not null
                    ? StashRows.FirstOrDefault(s => s.Ref == previousRef) ?? StashRows.FirstOrDefault()
                    : StashRows.FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            StashError = ex.Message;
        }
        finally
        {
            IsLoadingStash = false;
            // Raised in finally so the empty-state view also updates after a failed load.
            OnPropertyChanged(nameof(HasNoStashRows));
        }
    }

    /// <summary>Loads the selected stash's full patch into the standard right-pane diff.</summary>
    private async Task LoadStashDiffAsync(StashItemViewModel stash)
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            var stashService = scope.ServiceProvider.GetRequiredService<IStashService>();
            string patch = await stashService.ShowDiffAsync(Node.RepositoryId, stash.Ref);

            // A response for a stash that is no longer selected is dropped, on success and on
            // failure alike.
            if (!ReferenceEquals(SelectedStashItem, stash))
            {
                return;
            }

            _stashDiffLines.Clear();
            foreach (string line in patch.Replace("\r\n", "\n").Split('\n'))
            {
                _stashDiffLines.Add(new DiffLineViewModel(line, DiffLineViewModel.Classify(line)));
            }

            StashDiffDocument = DiffParser.Parse(stash.Ref, patch);
            OnPropertyChanged(nameof(EffectiveDiffLines));
        }
        catch
        {
            if (!ReferenceEquals(SelectedStashItem, stash))
            {
                return;
            }

            _stashDiffLines.Clear();
            StashDiffDocument = null;
            OnPropertyChanged(nameof(EffectiveDiffLines));
        }
    }

    [RelayCommand]
    private async Task ApplyStashAsync()
    {
        // Rechecked here because the command can run without the button's state being current.
        if (!CanActOnSelectedStash || SelectedStashItem is null)
            return;

        IsStashBusy = true;
        StashError = null;

        try
        {
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                var stashService = scope.ServiceProvider.GetRequiredService<IStashService>();
                await stashService.ApplyAsync(Node.Id, SelectedStashItem.Ref);
            }

            // Apply keeps the stash, so only the status needs reloading.
            await LoadStatusAsync();
        }
        catch (Exception ex)
        {
            StashError = ex.Message;
        }
        finally
        {
            IsStashBusy = false;
        }
    }

    [RelayCommand]
    private async Task PopStashAsync()
    {
        if (!CanActOnSelectedStash || SelectedStashItem is null)
            return;

        IsStashBusy = true;
        StashError = null;

        try
        {
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                var stashService = scope.ServiceProvider.GetRequiredService<IStashService>();
                await stashService.PopAsync(Node.Id, SelectedStashItem.Ref);
            }

            // Pop removes the stash, so both the stash list and the status are reloaded.
            await LoadStashesAsync();
            await LoadStatusAsync();
        }
        catch (Exception ex)
        {
            StashError = ex.Message;
        }
        finally
        {
            IsStashBusy = false;
        }
    }

    [RelayCommand]
    private async Task DropStashAsync()
    {
        if (!CanActOnSelectedStash || SelectedStashItem is null)
            return;

        // Captured before the dialog await, so the drop acts on the stash the user confirmed even
        // if the selection changes meanwhile.
        StashItemViewModel stash = SelectedStashItem;

        using (IServiceScope confirmScope = _scopeFactory.CreateScope())
        {
            var confirmDialog = confirmScope.ServiceProvider.GetRequiredService<IConfirmDialogService>();
            if (!await confirmDialog.ConfirmDropStashAsync(stash.Ref, stash.Message))
            {
                return;
            }
        }

        IsStashBusy = true;
        StashError = null;

        try
        {
            string stashRef = stash.Ref;
            Guid repositoryId = Node.RepositoryId;
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                var stashService = scope.ServiceProvider.GetRequiredService<IStashService>();
                await stashService.DropAsync(repositoryId, stashRef);
            }

            // Cleared first so the reload selects the newest stash instead of searching for the
            // dropped ref.
            SelectedStashItem = null;
            await LoadStashesAsync();
        }
        catch (Exception ex)
        {
            StashError = ex.Message;
        }
        finally
        {
            IsStashBusy = false;
        }
    }
}
