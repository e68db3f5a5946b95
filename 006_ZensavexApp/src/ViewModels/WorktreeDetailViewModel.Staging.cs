using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.App.Services;
using Zensavex.Domain;
using Zensavex.Domain.Dto;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

#nullable disable
#pragma warning disable CS0169
namespace Zensavex.App.ViewModels
{
    /// <summary>
    /// Detail panel VM for a worktree. On each <see cref="Node"/> change, fetches status + commit list
    /// off the UI thread (each call on its own child scope, because the underlying DbContext isn't
    /// thread-safe). Exposes current branch, per-file status rows, historical commits,
    /// and Stage/Unstage commands that mutate the on-disk index.
    /// </summary>
    public partial class WorktreeDetailViewModel : ViewModelBase
    {
        [RelayCommand]
        private async Task LoadStatusAsync()
        {
            IsLoadingStatus = true;
            StatusError = null;
            // The ticket is taken before any await; a newer load bumps the counter, so an older
            // result that finishes late is dropped at the check below instead of overwriting
            // fresher rows. unchecked lets the counter wrap rather than throw after int.MaxValue
            // loads.
            var ticket = unchecked(++_statusLoadSequence);
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                var items = await svc.GetStatusAsync(Node.Id);
                // Stale response: a later LoadStatusAsync started while this one awaited.
                // Returning here skips the row diff, but the finally block still clears
                // IsLoadingStatus and drains pending refreshes.
                if (ticket != _statusLoadSequence) return;

                // Diff the incoming list against StatusRows in place, keyed by repo path. Objects
                // recreated wholesale would force DataGrid to tear down its pointer-over/selection
                // highlight on every refresh; reusing survivors keeps hover stable.
                var byPath = items.ToDictionary(i => i.Path, StringComparer.Ordinal);

                // Remove rows that are no longer present (going backwards keeps the other indices valid).
                for (var i = StatusRows.Count - 1; i >= 0; i--)
                {
                    var existing = StatusRows[i];
                    // Matched paths are removed from byPath, so after this loop byPath holds only
                    // paths that have no existing row yet.
                    if (byPath.TryGetValue(existing.Path, out var incoming))
                    {
                        existing.Update(incoming);
                        byPath.Remove(existing.Path);
                    }
                    else
                    {
                        StatusRows.RemoveAt(i);
                    }
                }

                // Add any snapshots that didn't have a matching existing row. Iterating the original
                // list preserves status-map order, so the unstaged-before-staged sortedness the query
                // returns holds for new rows too.
                foreach (var item in items)
                {
                    // Only paths still left in byPath get a new row; matched ones were removed
                    // above. New rows are appended after survivors, so the existing rows keep
                    // their positions.
                    if (byPath.ContainsKey(item.Path))
                    {
                        StatusRows.Add(new FileStatusRowViewModel(item));
                    }
                }

                // Runs after both the removal and append passes, so the filtered view is rebuilt
                // once from the final row set.
                RebuildFilteredRows();

                // If the previously selected file disappeared across the new status, clear the
                // selection before the diff pane reloads. Otherwise re-run the load so blob text
                // tracks the working-tree change (e.g. file edited externally while selected).
                if (SelectedFile is { } prev)
                {
                    // Identity check: a survivor keeps the same instance through Update, so
                    // Contains is true exactly when the path is still listed.
                    if (!StatusRows.Contains(prev))
                    {
                        SelectedFile = null;
                    }
                    else
                    {
                        // Not awaited, so a slow diff load doesn't hold up the status refresh or
                        // the finally block.
                        _ = LoadDiffAsyncCore(prev);
                    }
                }

                // Depends on the row set, which just changed, and has no setter of its own to
                // raise the notification.
                OnPropertyChanged(nameof(CanStashSelectedFiles));
            }
            catch (Exception ex)
            {
                // Only the message is kept; StatusRows stay as they were before the failure.
                StatusError = ex.Message;
            }
            finally
            {
                // Runs on success, failure and the stale-ticket return alike, so the spinner never
                // sticks on.
                IsLoadingStatus = false;
                CommitCommand.NotifyCanExecuteChanged();
                GenerateCommitMessageCommand.NotifyCanExecuteChanged();
                // Called after IsLoadingStatus is cleared, so a refresh queued during this load
                // can start a new one.
                DrainPendingStatusRefresh();
            }

            // Kick off remote ahead/behind off the same refresh path — not awaited so a slow or
            // failing fetch can't block the status/history display.
            _ = RefreshAheadBehindAsync();
            // Conflict banner and LFS badges refresh on every status load; each catches its own
            // errors, so nothing surfaces here.
            _ = RefreshMergeStateAsync();
            _ = LoadLfsBadgesAsync();
            // Wire / refresh the Submodules tab. Discarded — child fetches use their own scope,
            // so keeping it as fire-and-forget doesn't stall the parent refresh.
            _ = Submodules.EnsureLoadedAsync();
        }

        /// <summary>
        /// Fetches the LFS-tracked path set and flips <c>IsLfs</c> on matching status rows.
        /// LFS <c>status --porcelain</c> reports OID-matching pointer files as clean, so this
        /// badge is the only way users see that <c>file.txt</c> is backed by LFS. No-op when
        /// LFS isn't installed.
        /// </summary>
        internal async Task LoadLfsBadgesAsync()
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<ILfsService>();
                // Returns without touching IsLfs, so rows keep whatever badge state they already
                // had.
                if (!await svc.IsAvailableAsync()) return;

                var tracked = await svc.ListFilesAsync(Node.Id);
                // An empty tracked set clears every badge, so rows that stopped being tracked lose
                // the flag.
                if (tracked.Count == 0)
                {
                    foreach (var row in StatusRows) row.IsLfs = false;
                    return;
                }
                var trackedPaths = new HashSet<string>(tracked.Select(f => f.Path), StringComparer.Ordinal);
                foreach (var row in StatusRows)
                {
                    // Assigns on every row, clearing the badge on rows that are no longer tracked
                    // as well as setting it on new ones.
                    row.IsLfs = trackedPaths.Contains(row.Path);
                }
            }
            catch
            {
                // Badge is decorative — failures shouldn't hit the detail panel's error state.
            }
        }

        /// <summary>Populates <see cref="CurrentOperation"/> + count so the banner renders during reload.</summary>
        private async Task RefreshMergeStateAsync()
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IBranchOpsService>();
                var state = await svc.GetMergeStateAsync(Node.Id);
                // Both values are assigned only after the await succeeds, so a failure leaves the
                // previous banner state in place.
                CurrentOperation = state.Operation;
                InProgressConflictCount = state.ConflictedPaths.Count;
            }
            catch
            {
                // Leave the banner hidden — the user still sees the conflict rows in the status list.
            }
        }

        /// <summary>
        /// Opens the merge/rebase conflict resolver. Wired by the command bar.
        /// </summary>
        [RelayCommand]
        private void OpenConflictResolver() =>
            OpenResolverRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Polls <see cref="IWorktreeService.GetAheadBehindAsync"/> and stores the result on the VM.
        /// A probe failure is surfaced in <see cref="NetworkError"/> and remembered so a later
        /// clean read can clear it.
        /// </summary>
        private async Task RefreshAheadBehindAsync()
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                var ab = await svc.GetAheadBehindAsync(Node.Id);
                AheadCount = ab.Ahead;
                BehindCount = ab.Behind;
                HasUpstream = ab.HasUpstream;
                // Clear a stale probe error once we have a clean read.
                if (_syncProbeError != null && NetworkError == _syncProbeError) NetworkError = null;
                _syncProbeError = null;
            }
            catch (Exception ex)
            {
                // Surface the probe failure so the user sees it.
                NetworkError = ex.Message;
                // Remembered separately so the next clean probe can tell its own message apart
                // from a push error.
                _syncProbeError = ex.Message;
            }
            finally
            {
                // The force-push button gates on AheadCount/BehindCount; re-evaluate even on a
                // probe failure so a divergence state the user just fixed flips back clean.
                OnPropertyChanged(nameof(CanForcePush));
                // The command's CanExecute reads CanForcePush, so it has to be re-queried
                // alongside the property.
                ForcePushCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Toggles Stage/Unstage for a single row based on its current (effective) state.
        /// A fully staged row is unstaged; anything else (including a row with both staged and
        /// unstaged changes) is staged.
        /// </summary>
        [RelayCommand]
        private async Task ToggleStageAsync(FileStatusRowViewModel row)
        {
            // Conflicted rows are never staged or unstaged from here; resolving them goes through
            // the conflict resolver.
            if (row is null || row.IsUnmerged) return;
            // Unstage only when nothing is left unstaged; a partly staged row is staged in full.
            if (row.IsStaged && !row.HasUnstagedChanges) await UnstageFileAsync(row);
            else await StageFileAsync(row);
        }

        /// <summary>Stages a single unstaged or untracked file.</summary>
        [RelayCommand]
        private Task StageFileAsync(FileStatusRowViewModel row) =>
            row is null ? Task.CompletedTask : MutateIndexAsync(RowsToStage(new[] { row }), stage: true);

        /// <summary>Unstages a single staged file.</summary>
        [RelayCommand]
        private Task UnstageFileAsync(FileStatusRowViewModel row) =>
            row is null ? Task.CompletedTask : MutateIndexAsync(RowsToUnstage(new[] { row }), stage: false);

        /// <summary>Stages every file currently listed in the status panel.</summary>
        [RelayCommand]
        private Task StageAllAsync() =>
            MutateIndexAsync(RowsToStage(FilteredStatusRows), stage: true);

        /// <summary>Unstages every currently staged file in the status panel.</summary>
        [RelayCommand]
        private Task UnstageAllAsync() =>
            MutateIndexAsync(RowsToUnstage(FilteredStatusRows), stage: false);

        /// <summary>Rows a <c>stage</c> operation will actually act on — unstaged or untracked, but not conflicted.</summary>
        private static List<FileStatusRowViewModel> RowsToStage(IEnumerable<FileStatusRowViewModel> rows) =>
            rows.Where(r => (!r.IsStaged || r.HasUnstagedChanges) && !r.IsUnmerged).ToList();

        /// <summary>Rows an <c>unstage</c> operation will actually act on — staged, but not conflicted.</summary>
        private static List<FileStatusRowViewModel> RowsToUnstage(IEnumerable<FileStatusRowViewModel> rows) =>
            rows.Where(r => r.IsStaged && !r.IsUnmerged).ToList();

        /// <summary>
        /// Shared body for Stage/Unstage commands. Paints <see cref="FileStatusRowViewModel.PendingStagingState"/>
        /// on the target rows before the shell round-trip so the UI flips immediately, then clears
        /// it and reloads status once the shell returns — at which point snapshot flags are truth.
        /// The caller passes only the rows the operation will actually act on, so rows whose state
        /// the operation leaves unchanged keep their snapshot state during the round-trip.
        /// </summary>
        private async Task MutateIndexAsync(IReadOnlyList<FileStatusRowViewModel> rows, bool stage)
        {
            // Empty selection: no flags painted, no shell call and no status reload.
            if (rows.Count == 0) return;

            CommitError = null;
            // Optimistic state, shown before the shell call returns; cleared below on success and
            // failure alike.
            foreach (var row in rows) row.PendingStagingState = stage;
            // Header checkbox state folds the per-row pending flags, so it must be re-raised after
            // they change.
            OnPropertyChanged(nameof(EffectiveAllStagingState));

            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                var paths = rows.Select(r => r.Path).ToList();
                if (stage) await svc.StageFilesAsync(Node.Id, paths);
                else await svc.UnstageFilesAsync(Node.Id, paths);
            }
            catch (Exception ex)
            {
                // A failed stage/unstage still falls through to the reload, so the rows show what
                // actually happened on disk.
                CommitError = ex.Message;
            }

            // Pending flags are cleared only after the reload, so the rows don't flicker back to
            // their old state while the fresh snapshot loads.
            await LoadStatusAsync();
            foreach (var row in rows) row.PendingStagingState = null;
            OnPropertyChanged(nameof(EffectiveAllStagingState));
            CommitCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Checkbox click: when every filtered row is already staged, falls through to
        /// <see cref="UnstageAllAsync"/>; otherwise (mixed or none staged) stage-all.
        /// </summary>
        [RelayCommand]
        private async Task ToggleStageAllAsync()
        {
            // A null (mixed) or false header state stages; only all-staged unstages.
            if (AllStagingState == true) await UnstageAllAsync();
            else await StageAllAsync();
        }

        /// <summary>
        /// Stages or unstages the "active group" — the user's multi-selection if present, else the
        /// focused row alone. Fold the states with <see cref="FoldStagingState"/>: mixed or
        /// nothing-staged → stage; all-staged → unstage. Matches the header checkbox rule so a
        /// mixed group always ends up staged, never half-adjusted.
        /// </summary>
        [RelayCommand]
        private Task ToggleStageSelectionAsync()
        {
            // Multi-selection wins; otherwise the focused row; otherwise an empty list, which
            // returns early below.
            var targets = SelectedFiles.Count > 0
                ? SelectedFiles.ToList()
                : SelectedFile is { } one ? new List<FileStatusRowViewModel> { one } : new();
            // Conflicted rows are excluded before folding, so they can't make an otherwise
            // all-staged group read as mixed.
            var eligible = targets.Where(r => !r.IsUnmerged).ToList();
            if (eligible.Count == 0) return Task.CompletedTask;
            var allStaged = FoldStagingState(eligible, r => r.StagingState) == true;
            return allStaged ? MutateIndexAsync(RowsToUnstage(eligible), stage: false) : MutateIndexAsync(RowsToStage(eligible), stage: true);
        }

        /// <summary>
        /// Commits (or amends) the staged changes with the composed message, then resets the
        /// message inputs and reloads status and history.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCommit))]
        private async Task CommitAsync()
        {
            // Set before the await; CanForcePush reads IsCommitting, so force push is blocked
            // while a commit is running.
            IsCommitting = true;
            CommitError = null;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                if (IsAmending) await svc.AmendCommitAsync(Node.Id, EffectiveCommitMessage);
                else await svc.CommitAsync(Node.Id, EffectiveCommitMessage);

                // Inputs are reset only after the commit call succeeds; on failure the message and
                // co-authors are kept so the user can retry.
                IsAmending = false;
                CommitSummary = string.Empty;
                CommitDescription = string.Empty;
                Coauthors.Clear();
                CoauthorInput = string.Empty;
                CoauthorError = null;
                await LoadStatusAsync();
                await LoadHistoryAsync(false);
                // Falls back to DisplayName when the node has no branch name, for example on a
                // detached HEAD.
                Toasts?.Show("Committed to " + (Node.BranchName ?? Node.DisplayName));
            }
            catch (Exception ex)
            {
                CommitError = ex.Message;
            }
            finally
            {
                IsCommitting = false;
                CommitCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>Appends a pattern line to the worktree's <c>.gitignore</c> and refreshes status.</summary>
        [RelayCommand]
        private async Task AddToGitignoreLineAsync(string line)
        {
            // Blank or whitespace patterns are ignored, so nothing empty is written to .gitignore.
            if (string.IsNullOrWhiteSpace(line)) return;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                await svc.AddToGitignoreAsync(Node.Id, line);
                await LoadStatusAsync();
            }
            catch (Exception ex)
            {
                StatusError = ex.Message;
            }
        }

        /// <summary>
        /// Reverts one hunk of the selected file's working-tree changes, then reloads status and,
        /// if the file still has changes, its diff.
        /// </summary>
        [RelayCommand]
        private async Task DiscardHunkAsync(DiffHunkActionViewModel hunk)
        {
            // A hunk acts only while the working-copy diff it came from is on screen.
            if (hunk is null || SelectedFile is null || !HasDiscardableHunks) return;
            // Captured before the awaits, because the reload can replace or clear SelectedFile.
            var row = SelectedFile;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                // hunk.Index is the position in the diff currently shown; the diff is reloaded
                // below, so the next index refers to fresh hunks.
                await svc.DiscardHunkAsync(Node.Id, row.Path, hunk.Index);
                await LoadStatusAsync();
                // Looked up by path rather than reusing row; if discarding the hunk left the file
                // clean, no row is found and no diff is loaded.
                var refreshed = StatusRows.FirstOrDefault(r => r.Path == row.Path);
                if (refreshed is not null) await LoadDiffAsyncCore(refreshed);
            }
            catch (Exception ex)
            {
                StatusError = ex.Message;
            }
        }

        /// <summary>
        /// Asks the view to start a reword of <paramref name="commit"/>. Refuses commits that are
        /// already on the remote; the request carries the commit's depth from HEAD.
        /// </summary>
        [RelayCommand]
        private async Task RewordCommitAsync(CommitListItemViewModel commit)
        {
            if (commit is null) return;

            var index = -1;
            for (var i = 0; i < HistoryRows.Count; i++)
            {
                if (HistoryRows[i].Sha == commit.Sha)
                {
                    index = i;
                    break;
                }
            }
            // A commit not present in the loaded history is ignored, because its depth from HEAD
            // can't be worked out.
            if (index < 0) return;

            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                if (await svc.IsCommitOnRemoteAsync(Node.Id, commit.Sha))
                {
                    HistoryError = "Can't reword a commit that's already on the remote.";
                    return;
                }
            }
            catch (Exception ex)
            {
                HistoryError = ex.Message;
                return;
            }

            // Depth is 1-based: HistoryRows[0] is HEAD, so its depth is 1; the third row gives 3.
            RewordRequested?.Invoke(this, new RewordRequest(commit.Sha, index + 1));
        }

        /// <summary>
        /// Discards the current selection's local changes: checkout for tracked, clean -f for
        /// untracked. After the shell finishes, the list refreshes — row disappears
        /// if the discard left it clean.
        /// </summary>
        [RelayCommand]
        private async Task DiscardFileChangesAsync()
        {
            var targets = SelectedFiles.Count > 0
                ? SelectedFiles.ToList()
                : SelectedFile is { } one ? new List<FileStatusRowViewModel> { one } : new();
            if (targets.Count == 0) return;

            // Tracked and untracked paths are split because they are discarded in different ways.
            var tracked = targets.Where(r => !r.IsUntracked).Select(r => r.Path).ToList();
            var untracked = targets.Where(r => r.IsUntracked).Select(r => r.Path).ToList();
            var displayPaths = targets.Select(r => r.DisplayPath).ToList();

            // Passed to the dialog so it can say when untracked files will be deleted outright
            // rather than reverted.
            var hasUntracked = untracked.Count > 0;

            // One scope serves both the dialog and the discard, and stays open across the
            // confirmation await.
            using var scope = _scopeFactory.CreateScope();
            var confirm = scope.ServiceProvider.GetRequiredService<IConfirmDialogService>();
            // Nothing changes if the user cancels; CommitError is cleared only after confirmation.
            if (!await confirm.ConfirmDiscardAsync("Discard changes", displayPaths, hasUntracked))
                return;

            CommitError = null;
            try
            {
                var work = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                await work.DiscardFileChangesAsync(Node.Id, tracked, untracked);
                await LoadStatusAsync();
            }
            catch (Exception ex)
            {
                CommitError = ex.Message;
            }
        }

        /// <summary>
        /// Stashes the rows in the detail panel's active group —
        /// <c>git stash push -- &lt;paths&gt;</c> records the covered paths and reverts them
        /// to clean. Renames stash the original path too so the rename isn't left half-applied.
        /// Untracked files are only carried along when the selection actually contains one — git's
        /// <c>-u</c> would otherwise sweep every untracked file in the worktree. No confirmation
        /// dialog: a stash is reversible (Stash tab → Apply). Refuses while any row in the status
        /// list is conflicted.
        /// </summary>
        [RelayCommand]
        private async Task StashSelectedFilesAsync()
        {
            var targets = RowsForRowAction();
            if (targets.Count == 0) return;

            // A stash can't run during a conflicted merge/rebase; bail while any row is unmerged.
            if (StatusRows.Any(r => r.IsUnmerged))
            {
                // Refused before any unstaging, so the index is left untouched.
                CommitError = "Resolve merge conflicts before stashing.";
                return;
            }

            // Both sides of a rename get stashed so the tree comes out clean. Dedup preserves the
            // first-occurrence order so the command preview matches the user's selection order.
            var paths = targets
                .SelectMany(r => r.OriginalPath is { } orig && IsRename(r) ? new[] { r.Path, orig } : new[] { r.Path })
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // Staged renames (their original path) and staged additions are unstaged first so the
            // stash actually picks them up. `git reset -- <paths>` is idempotent, so over-including
            // a path that doesn't need unstaging is harmless.
            var toUnstage = targets
                .Where(r => r.OriginalPath is { } orig && r.IndexStatusKind == FileStatusCode.Renamed)
                .Select(r => r.OriginalPath!)
                .Concat(targets
                    .Where(r => r.IndexStatusKind == FileStatusCode.Added)
                    .Select(r => r.Path))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // -u runs only when this selection actually contains an untracked file. Sweeping the
            // flag in for an unrelated staged/modified selection would also carry over every
            // untracked file in the worktree — not what a targeted stash is for.
            var includeUntracked = targets.Any(r => r.IsUntracked);

            CommitError = null;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                // The unstage step runs before the push so the stash sees those paths as
                // working-tree changes; if it throws, the stash is skipped.
                if (toUnstage.Count > 0)
                {
                    var work = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                    await work.UnstageFilesAsync(Node.Id, toUnstage);
                }
                var stashSvc = scope.ServiceProvider.GetRequiredService<IStashService>();
                // The message is built from targets rather than paths, so a rename counts as one
                // file.
                await stashSvc.PushPathsAsync(Node.Id, paths, message: BuildStashMessage(targets), includeUntracked: includeUntracked);
                Toasts?.Show(targets.Count == 1
                    ? "Stashed 1 file — see the Stash tab"
                    : $"Stashed {targets.Count} files — see the Stash tab");
            }
            catch (Exception ex)
            {
                CommitError = ex.Message;
            }

            // Reloads on success and failure alike, so rows reflect whatever was stashed or
            // unstaged.
            await LoadStatusAsync();
        }

        /// <summary>True when either the index or the worktree side of the row is a rename.</summary>
        private static bool IsRename(FileStatusRowViewModel row) =>
            row.IndexStatusKind == FileStatusCode.Renamed || row.WorktreeStatusKind == FileStatusCode.Renamed;

        /// <summary>
        /// Stash message for a targeted <c>git stash push -- &lt;paths&gt;</c>. Single-row stashes
        /// use the file path verbatim so the Stash tab reads naturally (and doesn't need the
        /// "On &lt;branch&gt;" prefix the tab adds). Multi-row stashes use a "N files: a, b, c" shape
        /// capped at 3 names so the reflog line stays readable.
        /// </summary>
        internal static string BuildStashMessage(IReadOnlyList<FileStatusRowViewModel> rows)
        {
            // One row gives its path as is. Four rows a..d give "4 files: a, b, c, …"; exactly
            // three give "3 files: a, b, c".
            if (rows.Count == 1) return rows[0].Path;
            var names = string.Join(", ", rows.Take(3).Select(r => r.Path));
            return rows.Count <= 3 ? $"{rows.Count} files: {names}" : $"{rows.Count} files: {names}, …";
        }

        /// <summary>
        /// Nudges the PR subsystem to re-look-up the branch after a successful push. Skips
        /// when the push failed. Fire-and-forget — the push result must not wait on the worker,
        /// and no-op when the host didn't register the refresh service.
        /// </summary>
        private void RequestPrRefreshAfterPush()
        {
            // Relies on NetworkError holding this push's result; push paths clear it first and set
            // it on failure.
            if (NetworkError != null) return; // push failed — nothing worth refreshing yet
            // Fire-and-forget: `_ =` documents intent to the reader and silences the CS4014
            // warning that would otherwise flag this as a dropped Task. Wrapped in a
            // receiver-method because the async body uses `using var scope`.
            _ = RequestPrRefreshAsync();
        }

        /// <summary>
        /// Every failure is caught inside, so the discarded Task never faults unobserved.
        /// </summary>
        private async Task RequestPrRefreshAsync()
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                // Prefer the live HEAD branch — the worktree node's cached `BranchName` may not
                // have caught up with a checkout that finished just before push.
                string? branch = null;
                try
                {
                    var work = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                    branch = await work.GetCurrentBranchAsync(Node.Id);
                }
                catch
                {
                    // Fall back to the node's cached branch below — a rev-parse failure here
                    // shouldn't drop the refresh.
                }
                // The cached branch is used only when the live lookup threw or returned null.
                branch ??= Node.BranchName;
                if (string.IsNullOrWhiteSpace(branch)) return;

                // GetService, not GetRequiredService: a host without the refresh service makes
                // this a no-op.
                var svc = scope.ServiceProvider.GetService<IPrRefreshService>();
                svc?.RequestRefresh(Node.RepositoryId, branch!);
            }
            catch
            {
                // Refresh queueing is strictly best-effort — a scope resolution failure (disposed
                // during shutdown) or a request-path exception must never surface to the caller.
            }
        }

        /// <summary>
        /// <c>git push</c> — routes through <see cref="IWorktreeService.PushAsync"/> so the LFS
        /// prelude runs against the resolved environment. Errors land in <see cref="NetworkError"/>
        /// which the status bar surfaces as a red banner.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPushPull))]
        private async Task PushAsync(CancellationToken ct)
        {
            // Clearing NetworkError first makes RequestPrRefreshAfterPush see only this push's
            // outcome.
            IsPushing = true;
            NetworkError = null;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                await svc.PushAsync(Node.Id, ct);
                // AheadCount is the count from the last probe, taken before the push, so the toast
                // reports how many commits went up.
                Toasts?.Show(AheadCount > 0
                    ? $"Pushed {AheadCount} commit{(AheadCount == 1 ? "" : "s")} to origin"
                    : "Everything up to date");
            }
            catch (Exception ex)
            {
                NetworkError = ex.Message;
            }
            finally
            {
                IsPushing = false;
            }

            // Let the PR subsystem re-look-up the branch now that the push landed.
            RequestPrRefreshAfterPush();

            // Re-probe — a first push on a previously-untracked branch moves HasUpstream from
            // false → true and computes a fresh 0/N ahead/behind.
            await RefreshAheadBehindAsync();
        }

        /// <summary>
        /// <c>git push -u origin &lt;branch&gt;</c> — first publish for a branch with no upstream.
        /// Routes through <see cref="IWorktreeService.PublishBranchAsync"/> (not the raw host
        /// service) for the same LFS reason as <see cref="PushAsync"/>.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPushPull))]
        private async Task PublishAsync(CancellationToken ct)
        {
            // Set before the call and cleared in finally; CanForcePush reads IsPushing, so force
            // push stays off during a publish.
            IsPushing = true;
            NetworkError = null;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                await svc.PublishBranchAsync(Node.Id, ct);
            }
            catch (Exception ex)
            {
                NetworkError = ex.Message;
            }
            finally
            {
                IsPushing = false;
            }

            // Same as a regular push: the branch exists remotely now.
            RequestPrRefreshAfterPush();

            // Re-probed so HasUpstream and the counts reflect the newly published branch.
            await RefreshAheadBehindAsync();
        }

        /// <summary>
        /// Force-with-lease push is only enabled when the branch is actually divergent
        /// (ahead &gt; 0 AND behind &gt; 0) and no other remote or commit operation is running —
        /// plain ahead push should stay on <see cref="PushCommand"/>.
        /// </summary>
        public bool CanForcePush => !IsPushing && !IsPulling && !IsFetching && !IsCommitting
                                    && HasUpstream && AheadCount > 0 && BehindCount > 0;

        /// <summary>
        /// <c>git push --force-with-lease</c> — routes through
        /// <see cref="IWorktreeService.ForcePushWithLeaseAsync"/> so the LFS prelude runs like
        /// every other push path. Confirms first; the warning names the actual branch plus the
        /// ahead/behind counts so the user sees what's about to be rewritten.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanForcePush))]
        private async Task ForcePushAsync(CancellationToken ct)
        {
            // Checked again at call time because the counts can change between the button's enable
            // check and the click.
            if (!CanForcePush) return;
            using (var scope = _scopeFactory.CreateScope())
            {
                // GetService: with no dialog service registered the push goes ahead without
                // asking.
                var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
                if (confirm is not null)
                {
                    var ok = await confirm.ConfirmForcePushWithLeaseAsync(
                        Node.BranchName ?? "(unknown)",
                        AheadCount,
                        BehindCount);
                    // Cancel returns before IsPushing or NetworkError change, so no banner or
                    // probe runs.
                    if (!ok) return;
                }
            }

            IsPushing = true;
            NetworkError = null;
            try
            {
                // A fresh scope, since the dialog's scope was disposed when the confirmation block
                // ended.
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
                await svc.ForcePushWithLeaseAsync(Node.Id, ct);
            }
            catch (Exception ex)
            {
                NetworkError = ex.Message;
            }
            finally
            {
                IsPushing = false;
            }

            // Counts are re-probed after the push so the force-push button turns off once the
            // branch is no longer divergent.
            RequestPrRefreshAfterPush();
            await RefreshAheadBehindAsync();
        }
    }
}
