using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Zensavex.App.Services;
using Zensavex.App.Views;
using Zensavex.Application;
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Per-worktree detail view-model hosting the Status and History tabs together with the
/// right-hand commit panel.
/// </summary>
public partial class WorktreeDetailViewModel : ViewModelBase
{
    /// <summary>
    /// Every sync-bar property derived from the behind count is notified here; a new derived
    /// property must be added to this list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SyncPrimaryText))]
    [NotifyPropertyChangedFor(nameof(SyncSecondaryText))]
    [NotifyPropertyChangedFor(nameof(ShowPull))]
    [NotifyPropertyChangedFor(nameof(ShowFetch))]
    [NotifyPropertyChangedFor(nameof(PullBadge))]
    [NotifyPropertyChangedFor(nameof(CanForcePush))]
    public partial int BehindCount { get; set; }

    /// <summary>
    /// Upstream presence drives the push label, badge, pull/fetch visibility and force-push
    /// availability.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SyncPrimaryText))]
    [NotifyPropertyChangedFor(nameof(SyncSecondaryText))]
    [NotifyPropertyChangedFor(nameof(ShowPull))]
    [NotifyPropertyChangedFor(nameof(ShowFetch))]
    [NotifyPropertyChangedFor(nameof(PushLabel))]
    [NotifyPropertyChangedFor(nameof(ShowPushBadge))]
    [NotifyPropertyChangedFor(nameof(CanForcePush))]
    public partial bool HasUpstream { get; set; }

    /// <summary>
    /// The base ref for the Changes (review) tab. Null when none applies.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReviewBaseRef))]
    [NotifyPropertyChangedFor(nameof(ReviewTabTooltip))]
    public partial string? ReviewBaseRef { get; set; }

    /// <summary>
    /// When this worktree's remote-tracking refs were last fetched. Null when the clone has
    /// never been fetched.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SyncSecondaryText))]
    public partial DateTimeOffset? LastFetchedAt { get; set; }

    [ObservableProperty]
    public partial PullStrategy PullStrategy { get; set; } = PullStrategy.Default;

    [ObservableProperty]
    public partial string? NetworkError { get; set; }

    [ObservableProperty]
    public partial string SelectedDiff { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsLoadingDiff { get; set; }

    [ObservableProperty]
    public partial FileStatusRowViewModel? SelectedFile { get; set; }

    [ObservableProperty]
    public partial bool IsDeleting { get; set; }
    [ObservableProperty]
    public partial bool IsLocking { get; set; }
    [ObservableProperty]
    public partial bool IsUnlocking { get; set; }
    [ObservableProperty]
    public partial bool IsGeneratingMessage { get; set; }
    [ObservableProperty]
    public partial bool DeleteLocalBranch { get; set; }

    [ObservableProperty]
    public partial string? WorktreeError { get; set; }

    /// <summary>
    /// The repository operation currently in progress (merge/rebase/cherry-pick/revert), or
    /// <see cref="InProgressOperation.None"/> when the repo is idle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInProgressOperation))]
    [NotifyPropertyChangedFor(nameof(InProgressOperationLabel))]
    public partial InProgressOperation CurrentOperation { get; set; }

    /// <summary>
    /// Number of unmerged (conflicted) files in the status listing — the count shown in the
    /// in-progress strip's label.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InProgressOperationLabel))]
    public partial int InProgressConflictCount { get; set; }

    [ObservableProperty]
    public partial bool CoauthorsEnabled { get; set; }

    [ObservableProperty]
    public partial string CoauthorInput { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? CoauthorError { get; set; }
    [ObservableProperty]
    public partial bool IsLoadingContributors { get; set; }
    partial void OnFileFilterChanged(string value) => RebuildFilteredRows();

    partial void OnHistoryFilterChanged(string value) => RebuildFilteredHistoryRows();

    partial void OnBranchPrChanged(WorkspacePrInfo? value)
    {
        // A null PR maps to Guid.Empty, so going from no PR to no PR is a no-op, as is re-raising
        // the same PR.
        var newId = value?.Id ?? Guid.Empty;
        if (newId == _branchPrChecksPrId) return;
        _branchPrChecksPrId = newId;
        // A different PR (or none) — drop the old PR's checks and force a fresh fetch.
        BranchPrChecks = PrChecksAggregate.None;
        // Resetting the timestamp to default makes the next checks refresh fetch right away
        // instead of waiting out any throttle window.
        _lastBranchPrChecksFetchUtc = default;
    }

    partial void OnSelectedPrChanged(PrListItemViewModel? value)
    {
        // Clear the previous PR's files and diff before starting the load, so the old PR's content
        // is never shown under the new selection.
        PrChangedFiles.Clear();
        _prDiffLines.Clear();
        SelectedPrFile = null;
        // The diff line list is a plain field, so the bound view is told about the change
        // explicitly.
        OnPropertyChanged(nameof(EffectiveDiffLines));
        if (value is not null)
        {
            // Fire-and-forget: this setter cannot await, and the loader is expected to handle its
            // own errors.
            _ = LoadPrFilesAsync(value);
        }
    }

    partial void OnSelectedPrFileChanged(PrChangedFileViewModel? value)
    {
        // A new PR file resets the diff and any blame gutter; LoadPrFileDiffAsync re-applies.
        ClearBlame();
        // Clearing happens even when the new value is null, which leaves an empty diff after
        // deselection.
        _prDiffLines.Clear();
        OnPropertyChanged(nameof(EffectiveDiffLines));
        if (value is not null)
        {
            _ = LoadPrFileDiffAsync(value);
        }
    }

    partial void OnSelectedHistoryItemChanged(CommitListItemViewModel? value)
    {
        // A new commit resets the diff and any blame gutter; the file list reloads and
        // LoadCommitFileDiffAsync re-applies on selection.
        ClearBlame();
        // The file is cleared before the file list is emptied. Its own handler then runs and drops
        // the per-file diff and document.
        SelectedCommitFile = null;
        CommitChangedFiles.Clear();
        _commitDiffLines.Clear();
        CommitFilesError = null;
        OnPropertyChanged(nameof(EffectiveDiffLines));
        OnPropertyChanged(nameof(EffectiveDiffHeader));
        OnPropertyChanged(nameof(HasNoCommitChangedFiles));
        // Whether undo-last-commit is allowed depends on the selected commit, so the command's
        // CanExecute is re-evaluated.
        UndoLastCommitCommand.NotifyCanExecuteChanged();
        if (value is not null)
        {
            _ = LoadCommitFilesAsync(value);
        }
    }

    partial void OnSelectedCommitFileChanged(PrChangedFileViewModel? value)
    {
        // A new commit file resets the diff and any blame gutter; LoadCommitFileDiffAsync
        // re-applies on selection.
        ClearBlame();
        _commitDiffLines.Clear();
        OnPropertyChanged(nameof(EffectiveDiffLines));
        if (value is not null)
        {
            _ = LoadCommitFileDiffAsync(value);
        }
        else
        {
            // No file selected — drop the stale per-file diff.
            CommitDiffDocument = null;
        }
    }

    partial void OnSelectedReviewFileChanged(ReviewFileRowViewModel? value)
    {
        // A new review file resets the diff and any blame gutter; LoadReviewFileDiffAsync
        // re-applies on selection.
        ClearBlame();
        _reviewDiffLines.Clear();
        OnPropertyChanged(nameof(EffectiveDiffLines));
        if (value is not null)
        {
            _ = LoadReviewFileDiffAsync(value);
        }
        else
        {
            // No file selected — drop the stale diff and its cached key and text.
            ReviewDiffDocument = null;
            // The cached key and text are dropped along with the document, so a later selection of
            // the same file goes through a full load rather than matching stale cache state.
            _lastReviewDiffKey = null;
            _lastReviewDiffText = null;
        }
    }

    partial void OnSelectedStashItemChanged(StashItemViewModel? value)
    {
        // A new stash resets the diff and any blame gutter; LoadStashDiffAsync re-applies.
        ClearBlame();
        _stashDiffLines.Clear();
        // Unlike the commit path, the stash document is cleared unconditionally, because every
        // stash selection reloads it.
        StashDiffDocument = null;
        OnPropertyChanged(nameof(EffectiveDiffLines));
        OnPropertyChanged(nameof(EffectiveDiffHeader));
        if (value is not null)
        {
            _ = LoadStashDiffAsync(value);
        }
    }

    /// <summary>
    /// The whitespace setting changes diff output, so both the working-tree diff and the review
    /// diff are reloaded when they have a selected file.
    /// </summary>
    partial void OnIgnoreWhitespaceChanged(bool value)
    {
        if (SelectedFile is not null)
        {
            _ = LoadDiffAsyncCore(SelectedFile);
        }
        if (SelectedReviewFile is not null)
        {
            _ = LoadReviewFileDiffAsync(SelectedReviewFile);
        }
    }

    partial void OnIsUndoingLastCommitChanged(bool value)
    {
        UndoLastCommitCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedTabIndexChanged(int value)
    {
        // Tab indexes are 0 Status, 1 History, 2 Stashes, 3 Changes (review).
        if (value == 0)
        {
            if (IsLoadingStatus)
            {
                // A status load is already running: refresh again once it settles.
                _statusRefreshPending = true;
            }
            else
            {
                _ = LoadStatusAsync();
            }
            // Submodules load lazily the first time the Status tab is shown.
            _ = Submodules.EnsureLoadedAsync();
        }

        // Reloads can be suppressed while history state is being set programmatically, which
        // avoids redundant or racing loads.
        if (value == 1 && !_suppressHistoryReload)
        {
            _ = LoadHistoryAsync(append: false);
        }

        if (value == 2)
        {
            _ = LoadStashesAsync();
        }

        if (value == 3)
        {
            if (_reviewLoadInFlight)
            {
                // A load is already running: defer and re-load when it settles.
                _reviewRefreshPending = true;
                // Returning early is harmless here because no later tab checks follow.
                return;
            }
            _ = LoadReviewCommand.ExecuteAsync(null);
        }
    }

    partial void OnSelectedPrAccountChanged(IntegrationAccountListItem? value)
    {
        _ = LoadPrsAsync();
    }

    partial void OnSelectedPrFilterChanged(PrFilter value)
    {
        _ = LoadPrsAsync();
    }

    partial void OnIsGraphHistoryEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(CanShowGraphToggle));
        // Turning the graph feature off also leaves graph mode. That setter reloads history
        // through its own change handler.
        if (!value && IsGraphModeActive)
        {
            IsGraphModeActive = false;
        }
    }

    partial void OnHistoryFileScopeChanged(string? value)
    {
        // Re-gate the undo-last-commit command.
        UndoLastCommitCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsGraphModeActiveChanged(bool value)
    {
        // History is only reloaded while its tab is visible. Otherwise the tab-switch handler
        // loads it later.
        if (IsHistoryTabSelected && !_suppressHistoryReload)
        {
            _ = LoadHistoryAsync(append: false);
        }
        // The empty-state flag depends on the mode, so it is refreshed even when no reload
        // happens.
        OnPropertyChanged(nameof(HasNoHistoryRows));
    }
}
