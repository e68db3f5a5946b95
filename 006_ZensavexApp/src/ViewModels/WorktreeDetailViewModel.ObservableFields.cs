/*
 * Declares the worktree detail view's observable state: diff documents, plus loading and error
 * flags for status, history, blame, commit and sync. It also holds the handlers that react when
 * some of that state changes. The toolkit's source generator turns each attributed field into a
 * property. NotifyPropertyChangedFor makes a change to that property also raise notifications for
 * the computed properties that read it. The handlers keep command availability current, start
 * asynchronous work without awaiting it, and reset diff state when the selected file is cleared.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Zensavex.Domain;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

public partial class WorktreeDetailViewModel : ViewModelBase
{
    /// <summary>
    /// Changing the selected document refreshes both EffectiveDiffDocument and HasDiscardableHunks,
    /// while the commit and PR documents below refresh only EffectiveDiffDocument.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
    [NotifyPropertyChangedFor(nameof(HasDiscardableHunks))]
    private DiffDocument? selectedDiffDocument;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
    private DiffDocument? commitDiffDocument;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
    private DiffDocument? prDiffDocument;

    [ObservableProperty]
    private bool isSideBySide;

    [ObservableProperty]
    private bool ignoreWhitespace;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStatusLoadingPlaceholder))]
    private bool isLoadingStatus;

    [ObservableProperty]
    private string? statusError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoHistoryRows))]
    private bool isLoadingHistory;

    [ObservableProperty]
    private string? historyError;

    [ObservableProperty]
    private bool isUndoingLastCommit;

    [ObservableProperty]
    private string? undoCommitError;

    [ObservableProperty]
    private bool isGraphHistoryEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHistoryFileScope))]
    [NotifyPropertyChangedFor(nameof(CanShowGraphToggle))]
    [NotifyPropertyChangedFor(nameof(NoHistoryRowsMessage))]
    private string? historyFileScope;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBlameVisible))]
    private string? blameFilePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoBlameLines))]
    private bool isLoadingBlame;

    [ObservableProperty]
    private string? blameError;

    [ObservableProperty]
    private bool isGraphModeActive;

    [ObservableProperty]
    private bool canLoadMoreHistory;

    [ObservableProperty]
    private int selectedGraphIndex;

    [ObservableProperty]
    private string commitSummary = string.Empty;

    [ObservableProperty]
    private string commitDescription = string.Empty;

    [ObservableProperty]
    private bool isAmending;

    [ObservableProperty]
    private bool isCommitting;

    [ObservableProperty]
    private string? commitError;

    /// <summary>
    /// Each of the three sync flags raises IsSyncing, and each also has a change handler below that
    /// re-evaluates the network commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSyncing))]
    private bool isPushing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSyncing))]
    private bool isPulling;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSyncing))]
    private bool isFetching;

    /// <summary>
    /// A single change to the ahead count refreshes five dependent sync and push properties at
    /// once.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SyncPrimaryText))]
    [NotifyPropertyChangedFor(nameof(SyncSecondaryText))]
    [NotifyPropertyChangedFor(nameof(ShowPushBadge))]
    [NotifyPropertyChangedFor(nameof(PushBadge))]
    [NotifyPropertyChangedFor(nameof(CanForcePush))]
    private int aheadCount;

    // The change handlers of the fields above, from WorktreeDetailViewModel.10.cs (left out):
    // without them no piece loads the selected file's diff or re-evaluates Commit/Push/Pull.
    /// <summary>
    /// Maps a graph row index to its commit. Any index outside GraphRows (for example -1 when
    /// nothing is selected) clears the history selection instead of throwing.
    /// </summary>
    partial void OnSelectedGraphIndexChanged(int value)
    {
        // With five graph rows, index 2 selects GraphRows[2].Commit, while 5 or -1 clears the
        // selection.
        if (value < 0 || value >= GraphRows.Count)
        {
            SelectedHistoryItem = null;
            return;
        }

        SelectedHistoryItem = GraphRows[value].Commit;
    }

    /// <summary>
    /// Re-queried so that the commit command's enabled state follows the summary text.
    /// </summary>
    partial void OnCommitSummaryChanged(string value) => CommitCommand.NotifyCanExecuteChanged();

    partial void OnIsAmendingChanged(bool value)
    {
        CommitCommand.NotifyCanExecuteChanged();

        if (value)
        {
            // The task is discarded, so the handler returns at once and the prefill completes
            // later.
            _ = PrefillAmendMessageAsync();
        }
        else
        {
            // Clearing the summary raises OnCommitSummaryChanged again, so the commit command is
            // re-queried a second time.
            CommitSummary = string.Empty;
            CommitDescription = string.Empty;
        }
    }

    partial void OnIsCommittingChanged(bool value) => NotifyNetworkCanExecuteChanged();

    partial void OnIsPushingChanged(bool value) => NotifyNetworkCanExecuteChanged();

    partial void OnIsPullingChanged(bool value) => NotifyNetworkCanExecuteChanged();

    partial void OnIsFetchingChanged(bool value) => NotifyNetworkCanExecuteChanged();

    partial void OnPullStrategyChanged(PullStrategy value)
    {
        // Changes made before the strategy has been loaded are not persisted.
        if (!_pullStrategyLoaded)
        {
            return;
        }

        _ = PersistPullStrategyAsync(value);
    }

    partial void OnSelectedFileChanged(FileStatusRowViewModel? value)
    {
        OnPropertyChanged(nameof(CanStashSelectedFiles));
        // Blame and PR diff lines from the previous file are dropped first. The effective lines
        // and header are then re-raised so bound views stop showing the old content.
        ClearBlame();
        _prDiffLines.Clear();
        OnPropertyChanged(nameof(EffectiveDiffLines));
        OnPropertyChanged(nameof(EffectiveDiffHeader));
        if (value is not null)
        {
            // Loading is not awaited, so the handler returns before the diff arrives.
            _ = LoadDiffAsyncCore(value);
        }
        else
        {
            // With no file selected, every diff field returns to its empty state, including the
            // cached diff key.
            SelectedDiff = string.Empty;
            DiffLines.Clear();
            SelectedDiffDocument = null;
            IsLoadingDiff = false;
            IsCombinedChangesDiff = false;
            _lastDiffKey = null;
            // Raised again after DiffLines is emptied so that views reading the effective lines
            // see the cleared list.
            OnPropertyChanged(nameof(EffectiveDiffLines));
        }
    }
}
