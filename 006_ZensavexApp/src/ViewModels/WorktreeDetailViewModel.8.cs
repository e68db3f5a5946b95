using CommunityToolkit.Mvvm.ComponentModel;
using Zensavex.Domain;

namespace Zensavex.App.ViewModels;

public partial class WorktreeDetailViewModel : ViewModelBase
{
    /// <summary>
    /// Any of the three diff sources changing re-raises EffectiveDiffDocument, so a new diff source
    /// needs the same NotifyPropertyChangedFor or the view keeps showing a stale diff.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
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

    /// <summary>
    /// The status placeholder depends on this flag and must be re-raised with it.
    /// </summary>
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

    /// <summary>
    /// Setting or clearing a file scope changes whether the graph toggle is offered and which
    /// empty-history message shows.
    /// </summary>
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

    /// <summary>
    /// Starts empty rather than null so bindings and length checks never meet null.
    /// </summary>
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
    /// IsSyncing is derived from push, pull and fetch together, so all three flags must notify it.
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
    /// AheadCount feeds five derived properties; each must stay listed here, because a computed
    /// property only refreshes when its source raises its name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SyncPrimaryText))]
    [NotifyPropertyChangedFor(nameof(SyncSecondaryText))]
    [NotifyPropertyChangedFor(nameof(ShowPushBadge))]
    [NotifyPropertyChangedFor(nameof(PushBadge))]
    [NotifyPropertyChangedFor(nameof(CanForcePush))]
    private int aheadCount;
}
